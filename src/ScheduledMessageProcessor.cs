/*
 * Delivers one scheduled chat message by its id. Inside a single transaction it reads the
 * ScheduledMessages row, copies it into Messages and sets is_sent; only after the commit does it
 * push the message to the receiver through SignalR. A missing or already-sent row ends the run
 * with nothing written, and any exception is logged and rethrown to the caller.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using Microsoft.AspNet.SignalR;
using InstaVibe.Hubs;

public static class ScheduledMessageProcessor
{
    private static readonly string connectionString = ConfigurationManager.ConnectionStrings["InstaVibe"].ConnectionString;

    public static void ProcessScheduledMessage(int messageId)
    {
        // Declared outside the try so the SignalR step after the transaction can use the values
        // read inside it.
        int senderId = 0, receiverId = 0;
        string messageText = null;

        try
        {
            // --- 1. Retrieve message details ---
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (SqlTransaction tx = conn.BeginTransaction())
                {
                    // Get scheduled message
                    string selectQuery = @"
                        SELECT sender_id, receiver_id, message_text, is_sent 
                        FROM ScheduledMessages 
                        WHERE message_id = @id";

                    using (SqlCommand cmd = new SqlCommand(selectQuery, conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@id", messageId);
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            // Both a missing row and an already-sent row commit an empty
                            // transaction and return normally, so the run counts as a success
                            // without sending anything.
                            if (!reader.Read())
                            {
                                reader.Close();
                                tx.Commit();
                                return;
                            }
                            if (Convert.ToBoolean(reader["is_sent"]))
                            {
                                reader.Close();
                                tx.Commit();
                                return;
                            }
                            // message_text goes through ToString, so a NULL column becomes an
                            // empty string rather than null.
                            senderId = Convert.ToInt32(reader["sender_id"]);
                            receiverId = Convert.ToInt32(reader["receiver_id"]);
                            messageText = reader["message_text"].ToString();
                        }
                    }

                    // --- 2. Insert into Messages ---
                    string insertMsgQuery = @"
                        INSERT INTO Messages (sender_id, receiver_id, message_text, sent_at)
                        VALUES (@sid, @rid, @text, GETDATE());";

                    using (SqlCommand cmd = new SqlCommand(insertMsgQuery, conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@sid", senderId);
                        cmd.Parameters.AddWithValue("@rid", receiverId);
                        cmd.Parameters.AddWithValue("@text", messageText);
                        cmd.ExecuteNonQuery();
                    }

                    // --- 3. Mark scheduled message as sent; a run that another run beat to it returns
                    // uncommitted, so its copy is rolled back ---
                    string updateQuery = "UPDATE ScheduledMessages SET is_sent = 1 WHERE message_id = @id AND is_sent = 0";
                    using (SqlCommand cmd = new SqlCommand(updateQuery, conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@id", messageId);
                        if (cmd.ExecuteNonQuery() == 0) return;
                    }

                    tx.Commit();
                }
            }

            // --- 4. Notify via SignalR ---
            var hubContext = GlobalHost.ConnectionManager.GetHubContext<ChatHub>();
            // The receiver is addressed by its user id as text. The payload's sentAt is the
            // current UTC time formatted here, not the value GETDATE stored in Messages.
            hubContext.Clients.User(receiverId.ToString())
                    .receiveMessage(new { senderId, messageText, sentAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") });

            System.Diagnostics.Debug.WriteLine($"Scheduled message {messageId} sent to user {receiverId}.");
        }
        catch (Exception ex)
        {
            // The error is logged and rethrown, so Hangfire marks the job failed and retries it.
            System.Diagnostics.Debug.WriteLine("Error sending scheduled message: " + ex.Message);
            // If the commit succeeded but the SignalR push threw, a rerun finds is_sent already
            // set and returns early, so the message is neither inserted nor pushed a second time.
            throw;
        }
    }
}
