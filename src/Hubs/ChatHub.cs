/*
 * Runs one-to-one chat in real time over SignalR: it stores messages and read flags in SQL Server
 * and pushes them to users who are connected. A static map, shared by every hub instance, links
 * each connection id to a user id. OnConnected (from a userId query string) or JoinChat adds
 * entries, and OnDisconnected removes them. The Users.is_online flag and a userStatusChanged
 * broadcast follow these changes. Each public entry point first compares the claimed id with the
 * session's UserId. Writes reach the database before any client is notified.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Configuration;

namespace InstaVibe.Hubs
{
    public class ChatHub : Hub
    {
        // Each open connection (a chat tab) and the user it belongs to
        private static readonly ConcurrentDictionary<string, int> UserConnections = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Read once, when the type initializes. If no "InstaVibe" entry exists, the indexer yields
        /// null and reading ConnectionString throws.
        /// </summary>
        private static readonly string connectionString = ConfigurationManager.ConnectionStrings["InstaVibe"].ConnectionString;

        // The user signed in on the page session this connection was opened from
        private string SignedInUserId => Context.Request.GetHttpContext()?.Session?["UserId"]?.ToString();

        /// <summary>
        /// Stores the message, then pushes the same payload to the receiver's and sender's
        /// connections. A missing or mismatched session rejects the call before anything is
        /// written.
        /// </summary>
        public void SendMessage(int senderId, int receiverId, string messageText)
        {
            // When SignedInUserId is null (no HTTP context, no session or no UserId), the
            // comparison fails and the call is refused.
            if (senderId.ToString() != SignedInUserId)
            {
                Clients.Caller.messageError("Not authenticated.");
                return;
            }
            try
            {
                // Save message to database
                var sentAt = DateTime.Now;
                // The insert comes first, so if it throws, neither side gets a push and the caller
                // only sees messageError.
                using (SqlConnection db = new SqlConnection(connectionString))
                {
                    string query = @"INSERT INTO Messages (sender_id, receiver_id, message_text, sent_at)
                                   VALUES (@senderId, @receiverId, @messageText, @sentAt)";
                    SqlCommand cmd = new SqlCommand(query, db);
                    cmd.Parameters.AddWithValue("@senderId", senderId);
                    cmd.Parameters.AddWithValue("@receiverId", receiverId);
                    cmd.Parameters.AddWithValue("@messageText", messageText);
                    cmd.Parameters.AddWithValue("@sentAt", sentAt);
                    db.Open();
                    cmd.ExecuteNonQuery();
                }

                // Send message to receiver if they're online, in each of their tabs
                if (UserConnections.Values.Contains(receiverId))
                {
                    // Offline receivers get nothing live; the stored row is their only copy.
                    // Values.Contains scans every tracked connection.
                    Clients.User(receiverId.ToString()).receiveMessage(new
                    {
                        sender_id = senderId,
                        receiver_id = receiverId,
                        message_text = messageText,
                        sent_at = sentAt.ToString("yyyy-MM-ddTHH:mm:ss")
                    });
                }

                // Send message back to sender
                if (UserConnections.Values.Contains(senderId))
                {
                    // The sender gets an echo, so every open tab of theirs, including the one that
                    // sent it, shows the message in the same format.
                    Clients.User(senderId.ToString()).receiveMessage(new
                    {
                        sender_id = senderId,
                        receiver_id = receiverId,
                        message_text = messageText,
                        sent_at = sentAt.ToString("yyyy-MM-ddTHH:mm:ss")
                    });
                }
            }
            catch (Exception ex)
            {
                // The exception's own message text is passed to the caller.
                Clients.Caller.messageError("Failed to send message: " + ex.Message);
            }
        }

        public void JoinChat(int userId)
        {
            if (userId.ToString() != SignedInUserId) return;
            // The indexer overwrites, so joining twice on one connection still leaves a single
            // entry. The status is still set and broadcast on every join.
            UserConnections[Context.ConnectionId] = userId;
            
            // Update user online status
            UpdateUserOnlineStatus(userId, true);
            
            // Notify other users about user's online status
            Clients.All.userStatusChanged(userId, true);
        }

        public override Task OnConnected()
        {
            string userId = Context.QueryString["userId"];
            // The id must parse as an int and match the session exactly. Otherwise the connection
            // is not tracked until JoinChat succeeds.
            if (!string.IsNullOrEmpty(userId) && int.TryParse(userId, out int uid) && userId == SignedInUserId)
            {
                UserConnections[Context.ConnectionId] = uid;
                UpdateUserOnlineStatus(uid, true);
                Clients.All.userStatusChanged(uid, true);
            }
            return base.OnConnected();
        }

        /// <summary>
        /// Example: user 7 has two tabs. Closing the first removes one entry, but 7 is still among
        /// the values, so they stay online. Closing the second removes the last entry, which clears
        /// is_online and broadcasts false.
        /// </summary>
        public override Task OnDisconnected(bool stopCalled)
        {
            // Remove the disconnected connection; its user goes offline with their last one
            if (UserConnections.TryRemove(Context.ConnectionId, out int userId) && !UserConnections.Values.Contains(userId))
            {
                UpdateUserOnlineStatus(userId, false);
                Clients.All.userStatusChanged(userId, false);
            }
            return base.OnDisconnected(stopCalled);
        }

        public void MarkMessagesAsRead(int senderId, int receiverId)
        {
            // Only the receiver may mark messages read; a mismatched or missing session returns
            // silently.
            if (receiverId.ToString() != SignedInUserId) return;
            try
            {
                using (SqlConnection db = new SqlConnection(connectionString))
                {
                    // The is_read = 0 filter means a repeated call changes no rows but still
                    // notifies the sender.
                    string query = "UPDATE Messages SET is_read = 1 WHERE sender_id = @sender AND receiver_id = @receiver AND is_read = 0";
                    SqlCommand cmd = new SqlCommand(query, db);
                    cmd.Parameters.AddWithValue("@sender", senderId);
                    cmd.Parameters.AddWithValue("@receiver", receiverId);
                    db.Open();
                    cmd.ExecuteNonQuery();
                }

                // Notify sender that their messages were read
                if (UserConnections.Values.Contains(senderId))
                {
                    // The sender is told which reader cleared their messages, on all of the
                    // sender's connections.
                    Clients.User(senderId.ToString()).messagesMarkedAsRead(receiverId);
                }
            }
            catch (Exception ex)
            {
                Clients.Caller.messageError("Failed to mark messages as read: " + ex.Message);
            }
        }

        /// <summary>
        /// Any database failure is dropped here, so connect, join and disconnect still update the
        /// map and broadcast.
        /// </summary>
        private void UpdateUserOnlineStatus(int userId, bool isOnline)
        {
            try
            {
                using (SqlConnection db = new SqlConnection(connectionString))
                {
                    string query = "UPDATE Users SET is_online = @status WHERE user_id = @userId";
                    SqlCommand cmd = new SqlCommand(query, db);
                    cmd.Parameters.AddWithValue("@status", isOnline);
                    cmd.Parameters.AddWithValue("@userId", userId);
                    db.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
