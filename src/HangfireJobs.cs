using Hangfire;
using System;
using System.Data;
using System.Data.SqlClient;
using InstaVibe.Models;


namespace instavibe
{
    /// <summary>
    /// Manages all background jobs using Hangfire
    /// </summary>
    public class HangfireJobs
    {
        /// <summary>
        /// Register background jobs with Hangfire
        /// This sets up scheduled tasks that will run automatically
        /// </summary>
        public static void RegisterJobs()
        {
            // Schedule the scheduled messages job to run every minute
            RecurringJob.AddOrUpdate(
                "SendScheduledMessagesJob",  // Unique identifier for this job
                () => SendScheduledMessages(),  // The method to execute
                Cron.Minutely  // Run every minute
            );
        }

        /// <summary>
        /// This method will check for scheduled messages and send them if it's time
        /// It runs every minute automatically because Hangfire schedules it
        /// </summary>
        public static void SendScheduledMessages()
        {
            // Any exception ends the loop; it is logged and rethrown, so Hangfire records the run
            // as failed and retries it, sending the messages after the failing one too.
            try
            {
                // Find all messages that are scheduled to be sent and haven't been sent yet
                // and whose scheduled time is no later than a few seconds from now

                string query = @"SELECT * FROM ScheduledMessages
                 WHERE is_sent = 0
                 AND scheduled_time <= DATEADD(SECOND, 5, GETUTCDATE())";
                // The 5-second margin sends messages slightly early: one due at 12:00:04 UTC goes
                // out in a run at 12:00:00 rather than waiting a full minute.
                DataTable scheduledMessages = DatabaseHelper.ExecuteSelectQuery(query, null);

             

                // Process each scheduled message
                foreach (DataRow message in scheduledMessages.Rows)
                {
                    // Extract message info
                    int senderId = Convert.ToInt32(message["sender_id"]);
                    int receiverId = Convert.ToInt32(message["receiver_id"]);
                    string messageText = message["message_text"].ToString();
                    int messageId = Convert.ToInt32(message["message_id"]);

                    // Add to the Messages table so it appears in the chat for both users
                  
                        string insertMessageSql = @"
        INSERT INTO Messages (sender_id, receiver_id, message_text, sent_at)
        VALUES 
        (@sid, @rid, @text, SYSDATETIME())";

                        SqlParameter[] messageParams = new SqlParameter[] {
            new SqlParameter("@sid", senderId),
            new SqlParameter("@rid", receiverId),
            new SqlParameter("@text", messageText)
        };

                        // This insert and the update below are separate calls, so they do not form
                        // one unit of work.
                        DatabaseHelper.ExecuteNonQuery(insertMessageSql, messageParams);
              

                    // Mark as sent so we don't send it again

                    string markSentSql = "UPDATE ScheduledMessages SET is_sent = 1 WHERE message_id = @mid";

                    SqlParameter[] updateParams = new SqlParameter[]
                    {
                    new SqlParameter("@mid", messageId)
                    };

                    // If this update fails after the insert succeeded, the row keeps is_sent = 0
                    // and the next run inserts the message again.
                    DatabaseHelper.ExecuteNonQuery(markSentSql, updateParams);
                }

                // Log that the job ran successfully
                System.Diagnostics.Debug.WriteLine($"✅ Hangfire ran at {DateTime.Now}. Messages updated: {scheduledMessages.Rows.Count}");
            }
            catch (Exception ex)
            {
                // Log the error
                System.Diagnostics.Debug.WriteLine("❌ Hangfire Error: " + ex.Message);
                throw;
            }
        }
    }
}
