using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Configuration;

namespace InstaVibe.Hubs
{
    public class ChatHub : Hub
    {
        private static readonly ConcurrentDictionary<int, string> UserConnections = new ConcurrentDictionary<int, string>();
        private static readonly string connectionString = ConfigurationManager.ConnectionStrings["InstaVibe"].ConnectionString;

        public void SendMessage(int senderId, int receiverId, string messageText)
        {
            try
            {
                // Save message to database
                var sentAt = DateTime.Now;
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

                // Send message to receiver if they're online
                if (UserConnections.TryGetValue(receiverId, out string receiverConnectionId))
                {
                    Clients.Client(receiverConnectionId).receiveMessage(new
                    {
                        sender_id = senderId,
                        receiver_id = receiverId,
                        message_text = messageText,
                        sent_at = sentAt.ToString("yyyy-MM-ddTHH:mm:ss")
                    });
                }

                // Send message back to sender
                if (UserConnections.TryGetValue(senderId, out string senderConnectionId))
                {
                    Clients.Client(senderConnectionId).receiveMessage(new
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
                Clients.Caller.messageError("Failed to send message: " + ex.Message);
            }
        }

        public void JoinChat(int userId)
        {
            UserConnections[userId] = Context.ConnectionId;
            
            // Update user online status
            UpdateUserOnlineStatus(userId, true);
            
            // Notify other users about user's online status
            Clients.All.userStatusChanged(userId, true);
        }

        public override Task OnConnected()
        {
            string userId = Context.QueryString["userId"];
            if (!string.IsNullOrEmpty(userId) && int.TryParse(userId, out int uid))
            {
                UserConnections[uid] = Context.ConnectionId;
                UpdateUserOnlineStatus(uid, true);
                Clients.All.userStatusChanged(uid, true);
            }
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            // Find and remove the disconnected user
            foreach (var kvp in UserConnections)
            {
                if (kvp.Value == Context.ConnectionId)
                {
                    UserConnections.TryRemove(kvp.Key, out _);
                    UpdateUserOnlineStatus(kvp.Key, false);
                    Clients.All.userStatusChanged(kvp.Key, false);
                    break;
                }
            }
            return base.OnDisconnected(stopCalled);
        }

        public void MarkMessagesAsRead(int senderId, int receiverId)
        {
            try
            {
                using (SqlConnection db = new SqlConnection(connectionString))
                {
                    string query = "UPDATE Messages SET is_read = 1 WHERE sender_id = @sender AND receiver_id = @receiver AND is_read = 0";
                    SqlCommand cmd = new SqlCommand(query, db);
                    cmd.Parameters.AddWithValue("@sender", senderId);
                    cmd.Parameters.AddWithValue("@receiver", receiverId);
                    db.Open();
                    cmd.ExecuteNonQuery();
                }

                // Notify sender that their messages were read
                if (UserConnections.TryGetValue(senderId, out string connectionId))
                {
                    Clients.Client(connectionId).messagesMarkedAsRead(receiverId);
                }
            }
            catch (Exception ex)
            {
                Clients.Caller.messageError("Failed to mark messages as read: " + ex.Message);
            }
        }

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
