using InstaVibe.Hubs;
using InstaVibe.Models;
using Microsoft.AspNet.SignalR;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace InstaVibe.Controllers
{
    public class ChatController : Controller
    {
        public static string connectionString = ConfigurationManager.ConnectionStrings["InstaVibe"].ConnectionString.ToString();
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult Message(int? userId)
        {

            // Ensure user is logged in
            if (Session["UserId"] == null)
                return RedirectToAction("Login", "Account");

            int currentUserId = Convert.ToInt32(Session["UserId"]);

            // 1. Load all users except the current user (for the list)
            List<User> users = new List<User>();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(
                @"
                SELECT user_id as UserId,
                       fullname as FullName,
                       ISNULL(profile_picture, '/images/default-profile.png') as ProfilePicture,
                       is_online as IsOnline
                FROM Users
                WHERE user_id != @currentUserId
                ORDER BY FullName", conn))
                {
                    cmd.Parameters.AddWithValue("@currentUserId", currentUserId);
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            User user = new User
                            {
                                UserId = Convert.ToInt32(reader["UserId"]),
                                FullName = reader["FullName"].ToString(),
                                ProfilePicture = reader["ProfilePicture"].ToString(),
                                IsOnline = Convert.ToBoolean(reader["IsOnline"]),
                                HasUnreadMessages = CheckUnreadMessages(Convert.ToInt32(reader["UserId"]), currentUserId)
                            };
                            users.Add(user);
                        }
                    }
                }
            }

            // Pass users and current user id to the View using ViewBag
            ViewBag.Users = users;
            ViewBag.CurrentUserId = currentUserId;

            // Pass the selected chat user ID to the View
            ViewBag.ChatUserId = userId;

            // 2. Optionally, load messages if a specific user is selected
            if (userId != null)
            {
                ViewBag.Messages = LoadMessagesFromDb(currentUserId, userId.Value);
            }

            return View();
        }


        private List<object> LoadMessagesFromDb(int senderId, int receiverId)
        {
            List<object> messages = new List<object>();

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(@"
                SELECT * FROM Messages 
                WHERE (sender_id = @sid AND receiver_id = @rid)
                   OR (sender_id = @rid AND receiver_id = @sid)
                ORDER BY sent_at ASC", conn))
                {
                    cmd.Parameters.AddWithValue("@sid", senderId);
                    cmd.Parameters.AddWithValue("@rid", receiverId);
                    conn.Open();

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            messages.Add(new
                            {
                                Text = reader["message_text"].ToString(),
                                IsMine = Convert.ToInt32(reader["sender_id"]) == senderId,
                                SentAt = Convert.ToDateTime(reader["sent_at"]),
                                MediaUrl = reader["media_url"] as string
                            });
                        }
                    }
                }
            }

            return messages;
        }

        private bool CheckUnreadMessages(int senderId, int receiverId)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(@"
                SELECT COUNT(*) 
                FROM Messages 
                WHERE sender_id=@s AND receiver_id=@r AND is_read=0", conn))
                {
                    cmd.Parameters.AddWithValue("@s", senderId);
                    cmd.Parameters.AddWithValue("@r", receiverId);
                    conn.Open();
                    int count = (int)cmd.ExecuteScalar();
                    return count > 0;
                }
            }
        }

        [HttpGet]
        public JsonResult GetMessages(int senderId, int receiverId)
        {
            List<object> messages = new List<object>();
            int currentUserId = Convert.ToInt32(Session["UserId"]);
            if (Session["UserId"] == null || (currentUserId != senderId && currentUserId != receiverId))
                return Json(new { success = false, message = "Not authenticated." }, JsonRequestBehavior.AllowGet);

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(@"
                SELECT * FROM Messages 
                WHERE (sender_id=@sid AND receiver_id=@rid)
                   OR (sender_id=@rid AND receiver_id=@sid)
                ORDER BY sent_at ASC", conn))
                {
                    cmd.Parameters.AddWithValue("@sid", senderId);
                    cmd.Parameters.AddWithValue("@rid", receiverId);
                    conn.Open();

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            messages.Add(new
                            {
                                Text = reader["message_text"].ToString(),
                                SenderId = Convert.ToInt32(reader["sender_id"]),
                                SentAt = Convert.ToDateTime(reader["sent_at"]).ToString("yyyy-MM-ddTHH:mm:ss"),
                                MediaUrl = reader["media_url"] as string
                            });
                        }
                    }
                }
            }

            return Json(messages, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public JsonResult SendMessage(int senderId, int receiverId, string messageText)
        {
            try
            {
                if (Session["UserId"] == null || Convert.ToInt32(Session["UserId"]) != senderId)
                    return Json(new { success = false, message = "Not authenticated." });

                DateTime sentAt = DateTime.Now;

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    string query = @"INSERT INTO Messages (sender_id, receiver_id, message_text, sent_at)
                     VALUES (@senderId, @receiverId, @messageText, @sentAt)";

                    SqlCommand cmd = new SqlCommand(query, conn);
                    cmd.Parameters.AddWithValue("@senderId", senderId);
                    cmd.Parameters.AddWithValue("@receiverId", receiverId);
                    cmd.Parameters.AddWithValue("@messageText", messageText);
                    cmd.Parameters.AddWithValue("@sentAt", sentAt);

                    conn.Open();
                    cmd.ExecuteNonQuery();
                }

                return Json(new
                {
                    success = true,
                    message = "Message sent successfully",
                    sentAt = sentAt.ToString("yyyy-MM-ddTHH:mm:ss")
                }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = "Failed to send message: " + ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        [HttpPost]
        public JsonResult SendMedia(int senderId, int receiverId, HttpPostedFileBase uploadedFile)
        {
            if (Session["UserId"] == null || Convert.ToInt32(Session["UserId"]) != senderId)
                return Json(new { success = false, message = "Not authenticated." });

            if (uploadedFile == null || uploadedFile.ContentLength == 0)
                return Json(new { success = false, message = "No file selected." });

            string[] allowed = { ".jpg", ".jpeg", ".png", ".mp4", ".mov", ".pdf", ".doc", ".docx" };
            string ext = System.IO.Path.GetExtension(uploadedFile.FileName).ToLower();

            if (!allowed.Contains(ext))
                return Json(new { success = false, message = "File type not supported." });

            try
            {
                // Save file to /UserUploads/
                string uploadPath = Server.MapPath("~/UserUploads/");
                System.IO.Directory.CreateDirectory(uploadPath);

                string fileName = Guid.NewGuid().ToString() + ext;
                string fullPath = System.IO.Path.Combine(uploadPath, fileName);
                uploadedFile.SaveAs(fullPath);

                string mediaUrl = "/UserUploads/" + fileName;

                // Save message to DB
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    string query = @"
                INSERT INTO Messages (sender_id, receiver_id, message_text, media_url, sent_at) 
                VALUES (@sid,@rid,'',@media,GETDATE())";

                    SqlCommand cmd = new SqlCommand(query, conn);
                    cmd.Parameters.AddWithValue("@sid", senderId);
                    cmd.Parameters.AddWithValue("@rid", receiverId);
                    cmd.Parameters.AddWithValue("@media", mediaUrl);

                    conn.Open();
                    cmd.ExecuteNonQuery();
                }

                // SEND MEDIA VIA SIGNALR
                var hubContext = GlobalHost.ConnectionManager.GetHubContext<ChatHub>();

                // Notify receiver
                hubContext.Clients.User(receiverId.ToString())
                    .sendMediaMessage(senderId, receiverId, mediaUrl);

                // Notify sender (so their own chat UI updates instantly)
                hubContext.Clients.User(senderId.ToString())
                    .sendMediaMessage(senderId, receiverId, mediaUrl);

                return Json(new { success = true, mediaUrl });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }


        [HttpGet]
        public JsonResult GetUnreadStatuses(int currentUserId)
        {
            var unreadList = new List<object>();
            if (Session["UserId"] == null || Convert.ToInt32(Session["UserId"]) != currentUserId)
                return Json(new { success = false, message = "Not authenticated." }, JsonRequestBehavior.AllowGet);

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string query = @"SELECT sender_id, COUNT(*) AS UnreadCount
                         FROM Messages
                         WHERE receiver_id = @currentUserId AND is_read = 0
                         GROUP BY sender_id";

                SqlCommand cmd = new SqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@currentUserId", currentUserId);
                conn.Open();

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        unreadList.Add(new
                        {
                            SenderId = Convert.ToInt32(reader["sender_id"]),
                            UnreadCount = Convert.ToInt32(reader["UnreadCount"])
                        });
                    }
                }
            }

            return Json(unreadList, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        public JsonResult GetOnlineStatuses(int currentUserId)
        {
            var list = new List<object>();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string query = @"SELECT user_id, is_online FROM Users WHERE user_id != @currentUserId";
                SqlCommand cmd = new SqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@currentUserId", currentUserId);
                conn.Open();

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new
                        {
                            UserId = Convert.ToInt32(reader["user_id"]),
                            IsOnline = Convert.ToBoolean(reader["is_online"])
                        });
                    }
                }
            }
            return Json(list, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public JsonResult DeleteOldMessages()
        {
            int affectedRows = 0;
            if (Session["UserId"] == null)
                return Json(new { success = false, message = "Not authenticated." });

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string query = @"DELETE FROM Messages WHERE sent_at < DATEADD(DAY, -1, GETDATE())";
                SqlCommand cmd = new SqlCommand(query, conn);
                conn.Open();
                affectedRows = cmd.ExecuteNonQuery();
            }

            return Json(new { success = true, deletedCount = affectedRows });
        }

        [HttpGet]
        public JsonResult GetQuizQuestions()
        {
            List<QuizQuestion> quizQuestions = new List<QuizQuestion>();

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                string[] levels = { "Easy", "Medium", "Hard" };

                foreach (var level in levels)
                {
                    string query = "SELECT TOP 5 * FROM QuizQuestions WHERE DifficultyLevel = @level ORDER BY NEWID()";

                    SqlCommand cmd = new SqlCommand(query, conn);
                    cmd.Parameters.AddWithValue("@level", level);
                    SqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        quizQuestions.Add(new QuizQuestion
                        {
                            QuestionID = Convert.ToInt32(reader["QuestionID"]),
                            QuestionText = reader["QuestionText"].ToString(),
                            OptionA = reader["OptionA"].ToString(),
                            OptionB = reader["OptionB"].ToString(),
                            OptionC = reader["OptionC"].ToString(),
                            OptionD = reader["OptionD"].ToString(),
                            CorrectOption = reader["CorrectOption"].ToString(),
                            DifficultyLevel = reader["DifficultyLevel"].ToString()
                        });
                    }
                    reader.Close();
                }
            }

            return Json(quizQuestions, JsonRequestBehavior.AllowGet);
        }

        public JsonResult SearchUsers(string term)
        {
            List<object> users = new List<object>();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string query = "SELECT user_id, fullname, profile_picture FROM Users WHERE fullname LIKE @term";
                SqlCommand cmd = new SqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@term", "%" + term + "%");
                conn.Open();
                SqlDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    users.Add(new
                    {
                        UserId = (int)reader["user_id"],
                        FullName = reader["fullname"].ToString(),
                        ProfilePicture = reader["profile_picture"].ToString()
                    });
                }
            }
            return Json(users, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult ScheduleMessage(int ReceiverId, string MessageText, string ScheduledUtc)
        {
            try
            {
                if (Session["UserId"] == null)
                    return Json(new { success = false, message = "Not authenticated." });

                int senderId = Convert.ToInt32(Session["UserId"]);

                if (ReceiverId == 0 || string.IsNullOrWhiteSpace(MessageText) || string.IsNullOrWhiteSpace(ScheduledUtc))
                    return Json(new { success = false, message = "Missing fields." });

                DateTimeOffset scheduledLocal;
                if (!DateTimeOffset.TryParse(ScheduledUtc, out scheduledLocal))
                    return Json(new { success = false, message = "Invalid date format." });

                DateTimeOffset scheduledUtc = scheduledLocal.ToUniversalTime();

                // Auto-fix for testing: if the time is too soon or in past
                if (scheduledUtc <= DateTimeOffset.UtcNow.AddSeconds(5))
                {
                    scheduledUtc = DateTimeOffset.UtcNow.AddMinutes(1);
                }

                int scheduledId;
                using (SqlConnection conn = new SqlConnection(connectionString))
                using (SqlCommand cmd = new SqlCommand(@"
            INSERT INTO ScheduledMessages (sender_id, receiver_id, message_text, scheduled_time, is_sent, created_at)
            VALUES (@sender, @receiver, @text, @scheduled, 0, GETDATE());
            SELECT CAST(SCOPE_IDENTITY() AS INT);", conn))
                {
                    cmd.Parameters.AddWithValue("@sender", senderId);
                    cmd.Parameters.AddWithValue("@receiver", ReceiverId);
                    cmd.Parameters.AddWithValue("@text", MessageText);
                    cmd.Parameters.AddWithValue("@scheduled", scheduledUtc.UtcDateTime);
                    conn.Open();
                    scheduledId = Convert.ToInt32(cmd.ExecuteScalar());
                }

                Hangfire.BackgroundJob.Schedule(
                    () => ScheduledMessageProcessor.ProcessScheduledMessage(scheduledId),
                    scheduledUtc
                );

                return Json(new { success = true, scheduledId = scheduledId });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        public static void ProcessScheduledMessage(int messageId)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (SqlTransaction tx = conn.BeginTransaction())
                    {
                        bool alreadySent = false;
                        int sender = 0, receiver = 0;
                        string text = "";

                        // 1) Fetch the scheduled message
                        using (SqlCommand get = new SqlCommand(@"
             SELECT sender_id, receiver_id, message_text, is_sent 
             FROM ScheduledMessages WHERE message_id = @id", conn, tx))
                        {
                            get.Parameters.AddWithValue("@id", messageId);
                            using (SqlDataReader r = get.ExecuteReader())
                            {
                                if (!r.Read())
                                {
                                    r.Close();
                                    tx.Commit();
                                    return;
                                }

                                alreadySent = Convert.ToBoolean(r["is_sent"]);
                                if (alreadySent)
                                {
                                    r.Close();
                                    tx.Commit();
                                    return;
                                }

                                sender = Convert.ToInt32(r["sender_id"]);
                                receiver = Convert.ToInt32(r["receiver_id"]);
                                text = r["message_text"].ToString();
                                r.Close();
                            }
                        }

                        // 2) Insert into Messages
                        using (SqlCommand ins = new SqlCommand(@"
             INSERT INTO Messages (sender_id, receiver_id, message_text, sent_at)
             VALUES (@sid, @rid, @msg, GETDATE())", conn, tx))
                        {
                            ins.Parameters.AddWithValue("@sid", sender);
                            ins.Parameters.AddWithValue("@rid", receiver);
                            ins.Parameters.AddWithValue("@msg", text);
                            ins.ExecuteNonQuery();
                        }

                        // 3) Mark as sent
                        using (SqlCommand upd = new SqlCommand(@"
             UPDATE ScheduledMessages SET is_sent = 1 WHERE message_id = @id", conn, tx))
                        {
                            upd.Parameters.AddWithValue("@id", messageId);
                            upd.ExecuteNonQuery();
                        }

                        tx.Commit();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void SendScheduledMessages(int receiverId, string message)
        {
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                string query = @"INSERT INTO Messages (receiver_id, message_text, sent_at)
                  VALUES (@rid, @msg, GETDATE())";
                using (SqlCommand cmd = new SqlCommand(query, con))
                {
                    cmd.Parameters.AddWithValue("@rid", receiverId);
                    cmd.Parameters.AddWithValue("@msg", message);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
