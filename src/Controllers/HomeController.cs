using System;
using System.Data.SqlClient;
using System.Web.Mvc;
using InstaVibe.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Configuration;
using instavibe.Models;

namespace InstaVibe.Controllers
{
    /// <summary>
    /// Controller for the feed, posts, likes, comments and reports. Actions read the signed-in user
    /// from Session["UserId"], and every query opens its own SqlConnection from the shared
    /// connection string.
    /// </summary>
    public class HomeController : Controller
    {
        /// <summary>
        /// Read once when the type initializes. If the "InstaVibe" entry is missing, the first use
        /// of this controller fails with a TypeInitializationException, not on a single request.
        /// </summary>
        private static readonly string connectionString = ConfigurationManager.ConnectionStrings["InstaVibe"].ConnectionString;

        public JsonResult SearchSuggestions(string term)
        {
            var list = new List<object>();

            using (var con = new SqlConnection(connectionString))
            {
                string query = @"SELECT TOP 5 user_id, username, profile_picture 
                         FROM Users 
                         WHERE username LIKE @term OR fullname LIKE @term";

                var cmd = new SqlCommand(query, con);
                // The term is wrapped in % for a substring match on both columns. A null term
                // becomes "%%", which matches every non-null username, so the TOP 5 then returns
                // arbitrary users.
                cmd.Parameters.AddWithValue("@term", "%" + term + "%");

                con.Open();
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(new
                    {
                        user_Id = reader["user_id"],
                        username = reader["username"].ToString(),
                        profilePicture = string.IsNullOrEmpty(reader["profile_picture"].ToString())
                            ? "/Content/images/default.jpg"
                            : reader["profile_picture"].ToString()
                    });
                }
            }

            // AllowGet is required because MVC's Json refuses GET requests by default.
            return Json(list, JsonRequestBehavior.AllowGet);
        }


        [HttpPost]
        public JsonResult Create()
        {
            var caption = Request.Form["caption"];
            var file = Request.Files["UploadedFile"];

            string fileName = "";
            string url = "";
            bool isSuccess = false;

            if (file != null && file.ContentLength > 0)
            {
                try
                {
                    // ✅ 1. Session check
                    if (Session["UserId"] == null)
                    {
                        return Json(new { success = false, message = "Session expired. Please login again." });
                    }

                    // ✅ 2. Allowed extensions
                    string ext = Path.GetExtension(file.FileName).ToLower();
                    string[] allowedImages = { ".jpg", ".jpeg", ".png" };
                    string[] allowedVideos = { ".mp4", ".mov", ".avi" };

                    // The extension is lower-cased first, so ".JPG" passes. A name with no
                    // extension gives "", which is rejected.
                    if (!allowedImages.Contains(ext) && !allowedVideos.Contains(ext))
                    {
                        return Json(new { success = false, message = "Only JPG, PNG, MP4, and MOV files are allowed." });
                    }

                    // ✅ 3. Size limits
                    if (allowedImages.Contains(ext) && file.ContentLength > 5 * 1024 * 1024)
                    {
                        return Json(new { success = false, message = "Image must be less than 5MB." });
                    }
                    if (allowedVideos.Contains(ext) && file.ContentLength > 20 * 1024 * 1024)
                    {
                        return Json(new { success = false, message = "Video must be less than 20MB." });
                    }

                    // ✅ 4. Save file
                    int userId = Convert.ToInt32(Session["UserId"]);
                    // The stored name is a new GUID, so uploads never collide. The client's file
                    // name contributes only its extension.
                    fileName = Guid.NewGuid().ToString() + ext;

                    string folderPath = Server.MapPath("~/UserUploads");
                    if (!Directory.Exists(folderPath))
                        Directory.CreateDirectory(folderPath);

                    string filePath = Path.Combine(folderPath, fileName);
                    url = "/UserUploads/" + fileName;
                    // The file is written before the row is inserted. If the insert throws, the
                    // catch returns the error and the saved file stays in UserUploads.
                    file.SaveAs(filePath);

                    // ✅ 5. Insert into DB
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        // Accepted = 0, IsDeleted = 0 and isAvailable = 1 are literals in the SQL.
                        // Since GetPosts filters only on IsDeleted and isAvailable, the new post
                        // shows in the feed at once.
                        string q = "INSERT INTO Posts (user_id, caption, media_url, Accepted, IsDeleted, isAvailable) VALUES (@user_id, @caption, @media_url, 0, 0, 1)";
                        using (SqlCommand cmd = new SqlCommand(q, conn))
                        {
                            cmd.Parameters.AddWithValue("@user_id", userId);
                            cmd.Parameters.AddWithValue("@caption", caption);
                            cmd.Parameters.AddWithValue("@media_url", url);
                            cmd.Parameters.AddWithValue("@is_available", true); // ✅ new post shows by default
                            cmd.Parameters.AddWithValue("@Accepted", 0); // pending approval
                            cmd.Parameters.AddWithValue("@IsDeleted", 0); // not deleted
                            conn.Open();
                            int rows = cmd.ExecuteNonQuery();
                            isSuccess = rows > 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    return Json(new { success = false, message = "Error: " + ex.Message });
                }
            }
            else
            {
                return Json(new { success = false, message = "Please upload a valid file." });
            }

            return Json(new { success = isSuccess, message = "Post uploaded successfully!", caption, url });
        }






        public ActionResult Index()
        {
            var currentUser = GetCurrentUser();
            int userId = currentUser?.UserId ?? 0;
            var posts = GetPosts();
            ViewBag.User = currentUser;
            ViewBag.CurrentUser = currentUser;
            return View(posts);
        }

        private List<Post> GetPosts()
        {
            var posts = new List<Post>();
            // This is null both when no user is signed in and when the session value is not a
            // boxed int.
            int? userId = Session["UserId"] as int?;

            using (var con = new SqlConnection(connectionString))
            {
                // UserType comes from the database clock. A user whose joining_year is Y counts as
                // 'Student' through year Y+4 and as 'Alumni' from Y+5. For example, joining_year
                // 10 gives Student up to year 14 and Alumni from year 15.
                string query = @"
            SELECT u.profile_picture, p.*, u.username, 
                   CASE 
                        WHEN YEAR(GETDATE()) <= u.joining_year + 4 THEN 'Student'
                        ELSE 'Alumni'
                   END AS UserType
            FROM Posts p
            LEFT JOIN users u ON p.user_id = u.user_id
            WHERE p.IsDeleted = 0 AND p.isAvailable = 1
            ORDER BY p.created_at DESC";

                using (var cmd = new SqlCommand(query, con))
                {
                    con.Open();
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            posts.Add(new Post
                            {
                                PostId = (int)dr["post_id"],
                                UserId = (int)dr["user_id"],
                                Caption = dr["caption"].ToString(),
                                MediaUrl = dr["media_url"].ToString(),
                                CreatedAt = (DateTime)dr["created_at"],
                                UserProfilePic = dr["profile_picture"].ToString(),
                                Username = dr["username"].ToString(),
                                UserType = dr["UserType"].ToString()
                            });
                        }
                    }
                    // Closed here because the block below opens the same connection again, and
                    // Open on an already open SqlConnection throws.
                    con.Close();
                }

                // Like data is filled only for signed-in users. Anonymous viewers get the Post
                // defaults. Each post costs three more queries, each on its own connection.
                if (userId != null)
                {
                    con.Open();
                    foreach (var post in posts)
                    {
                        post.IsLikedByCurrentUser = IsLiked(post.PostId, userId.Value);
                        post.LikeCount = GetLikeCount(post.PostId);
                        post.Likes = GetLikesForPost(post.PostId);
                    }
                    con.Close();
                }
            }

            return posts;
        }

        /// <summary>
        /// The inner join to Users drops likes whose user row is missing. No ORDER BY is given, so
        /// row order is not fixed.
        /// </summary>
        public List<Like> GetLikesForPost(int postId)
        {
            var likes = new List<Like>();

            using (var con = new SqlConnection(connectionString))
            {
                string query = @"
            SELECT l.like_id, l.post_id, l.user_id, u.username, u.profile_picture
            FROM Likes l
            JOIN Users u ON l.user_id = u.user_id
            WHERE l.post_id = @PostId";

                var cmd = new SqlCommand(query, con);
                cmd.Parameters.AddWithValue("@PostId", postId);

                con.Open();
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    likes.Add(new Like
                    {
                        LikeId = Convert.ToInt32(reader["like_id"]),
                        PostId = Convert.ToInt32(reader["post_id"]),
                        UserId = Convert.ToInt32(reader["user_id"]),
                        User = new User
                        {
                            Username = reader["username"].ToString(),
                            ProfilePicture = reader["profile_picture"].ToString()
                        }
                    });
                }
            }

            return likes;
        }


        [HttpPost]
        public ActionResult DeletePost(int postId)
        {
            // Unlike the JSON actions, a missing session here redirects to Login.
            if (Session["UserId"] == null)
                return RedirectToAction("Login");

            int userId = Convert.ToInt32(Session["UserId"]);

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // Matching on user_id as well limits deletion to the owner's post. Zero rows
                // covers both a missing post and someone else's post. The row is removed outright;
                // the IsDeleted flag is not used.
                string query = "DELETE FROM Posts WHERE post_id = @PostId AND user_id = @UserId";
                SqlCommand cmd = new SqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@PostId", postId);
                cmd.Parameters.AddWithValue("@UserId", userId);

                conn.Open();
                int rows = cmd.ExecuteNonQuery();

                if (rows > 0)
                {
                    return Json(new { success = true, message = "Post deleted successfully!" }, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    return Content("⚠️ Failed: Either post not found or not your post.");
                }
            }
        }

        [HttpPost]
        public JsonResult EditPost(int postId, string caption)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    string query = "UPDATE Posts SET caption = @Caption WHERE post_id = @PostId AND user_id = @UserId";
                    SqlCommand cmd = new SqlCommand(query, conn);

                    cmd.Parameters.AddWithValue("@PostId", postId);
                    cmd.Parameters.AddWithValue("@Caption", caption);
                    // With no session, Convert.ToInt32(null) yields 0, so the update matches only
                    // rows whose user_id is 0.
                    cmd.Parameters.AddWithValue("@UserId", Convert.ToInt32(Session["UserId"]));

                    conn.Open();
                    if (cmd.ExecuteNonQuery() == 0)
                        return Json(new { success = false, message = "Either post not found or not your post." });

                    return Json(new { success = true, message = "Post updated successfully." });
                }
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = "Error: " + ex.Message });
            }
        }

        [HttpPost]
        public JsonResult ReportPost(int postId, string reason)
        {
            try
            {
                if (Session["UserId"] == null)
                    return Json(new { success = false, message = "Session expired. Please login again." });

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    // reported_at uses the database clock. Only the post and the reason are
                    // written.
                    string query = "INSERT INTO Reports (post_id, reason, reported_at) VALUES (@postId, @reason, GETDATE())";
                    SqlCommand cmd = new SqlCommand(query, conn);

                    cmd.Parameters.AddWithValue("@postId", postId);
                    cmd.Parameters.AddWithValue("@reason", reason);

                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                return Json(new { success = true, message = "Post reported successfully!" });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = "Error: " + ex.Message });
            }
        }

        [HttpPost]
        public JsonResult HidePost(int postId)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    // ✅ matching actual column name
                    string query = "UPDATE Posts SET isAvailable = 0 WHERE post_id = @PostId AND user_id = @UserId";
                    SqlCommand cmd = new SqlCommand(query, conn);

                    cmd.Parameters.AddWithValue("@PostId", postId);
                    cmd.Parameters.AddWithValue("@UserId", Convert.ToInt32(Session["UserId"]));

                    conn.Open();
                    int rows = cmd.ExecuteNonQuery();
                    conn.Close();

                    if (rows > 0)
                    {
                        return Json(new { success = true, message = "Post hidden from your feed!" });
                    }
                    else
                    {
                        return Json(new { success = false, message = "Either post not found or not your post." });
                    }
                }
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = "Error: " + ex.Message });
            }
        }



        [HttpPost]
        public JsonResult UnhidePost(int postId)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    // This reverses HidePost under the same ownership rule. Zero rows means a
                    // missing post or someone else's post.
                    string query = "UPDATE Posts SET isAvailable = 1 WHERE post_id = @PostId AND user_id = @UserId";
                    SqlCommand cmd = new SqlCommand(query, conn);
                    cmd.Parameters.AddWithValue("@PostId", postId);
                    cmd.Parameters.AddWithValue("@UserId", Convert.ToInt32(Session["UserId"]));

                    conn.Open();
                    if (cmd.ExecuteNonQuery() == 0)
                        return Json(new { success = false, message = "Either post not found or not your post." });
                }

                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = "Error: " + ex.Message });
            }
        }

        [HttpPost]
        public JsonResult ToggleLike(int postId)
        {
            if (Session["UserId"] == null)
                return Json(new { success = false, message = "Session expired. Please login again." });
            // This is a direct unbox, so it throws if the session holds anything other than a
            // boxed int. Elsewhere Convert.ToInt32 is used.
            int userId = (int)Session["UserId"];
            bool newLike = false;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();

                // check if already liked
                string checkQ = "SELECT COUNT(*) FROM Likes WHERE user_id = @uid AND post_id = @pid";
                using (SqlCommand cmd = new SqlCommand(checkQ, conn))
                {
                    cmd.Parameters.AddWithValue("@uid", userId);
                    cmd.Parameters.AddWithValue("@pid", postId);
                    int exists = (int)cmd.ExecuteScalar();

                    // Any existing row means unlike. The delete removes every matching row,
                    // duplicates included.
                    if (exists > 0)
                    {
                        string deleteQ = "DELETE FROM Likes WHERE user_id = @uid AND post_id = @pid";
                        using (SqlCommand del = new SqlCommand(deleteQ, conn))
                        {
                            del.Parameters.AddWithValue("@uid", userId);
                            del.Parameters.AddWithValue("@pid", postId);
                            del.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        string insertQ = "INSERT INTO Likes (user_id, post_id, liked_at) VALUES (@uid, @pid, GETDATE())";
                        using (SqlCommand ins = new SqlCommand(insertQ, conn))
                        {
                            ins.Parameters.AddWithValue("@uid", userId);
                            ins.Parameters.AddWithValue("@pid", postId);
                            ins.ExecuteNonQuery();
                        }
                        newLike = true;
                    }
                }

                // Only a new like notifies. Unliking leaves any earlier notification in place.
                if (newLike)
                {
                    // find post owner
                    string ownerQ = "SELECT user_id FROM Posts WHERE post_id = @pid";
                    using (SqlCommand ownerCmd = new SqlCommand(ownerQ, conn))
                    {
                        ownerCmd.Parameters.AddWithValue("@pid", postId);
                        object ownerIdObj = ownerCmd.ExecuteScalar();
                        // ExecuteScalar returns null when the post does not exist, so no
                        // notification is sent for it.
                        if (ownerIdObj != null)
                        {
                            int receiverId = Convert.ToInt32(ownerIdObj);
                            if (receiverId != userId) // don't notify self
                            {
                                string msg = $"liked your post.";
                                DatabaseHelper.AddNotification(userId, receiverId, "like", msg);
                            }
                        }
                    }
                }

                conn.Close();
            }

            // Always reports success. The client is not told whether the post ended up liked or
            // unliked.
            return Json(new { success = true });
        }



        [HttpGet]
        public JsonResult GetLikers(int postId)
        {
            var likers = new List<object>();
            string topLikerName = "someone";
            int totalLikes = 0;

            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                string q = @"
            SELECT u.username, u.profile_picture
            FROM Likes l
            JOIN users u ON l.user_id = u.user_id
            WHERE l.post_id = @pid
            ORDER BY l.liked_at DESC";

                using (var cmd = new SqlCommand(q, conn))
                {
                    cmd.Parameters.AddWithValue("@pid", postId);
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            string username = dr["username"].ToString();
                            string dp = dr["profile_picture"].ToString();
                            dp = string.IsNullOrEmpty(dp) ? "/Content/images/default.jpg" : dp;

                            // Url.Content resolves "~/" paths and leaves others unchanged, so the
                            // "/Content/..." fallback passes through as is.
                            likers.Add(new { username, dp = Url.Content(dp) });

                            // Rows come newest first, so topLikerName is the most recent liker. It
                            // stays "someone" when the post has no likes.
                            if (topLikerName == "someone")
                                topLikerName = username;

                            totalLikes++;
                        }
                    }
                }
                conn.Close();
            }

            return Json(new { likers, topLikerName, totalLikes }, JsonRequestBehavior.AllowGet);
        }




        /// <summary>
        /// Takes (userId, postId), while IsLiked takes (postId, userId). Check the order when
        /// swapping one for the other.
        /// </summary>
        private bool HasUserLikedPost(int userId, int postId)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                string query = "SELECT COUNT(*) FROM Likes WHERE user_id=@uid AND post_id=@pid";
                SqlCommand cmd = new SqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@uid", userId);
                cmd.Parameters.AddWithValue("@pid", postId);

                int count = (int)cmd.ExecuteScalar();
                return count > 0; // ✅ true if user has liked
            }
        }



        /// <summary>
        /// Counts every Likes row for the post, including those whose user row is missing. That can
        /// differ from GetLikesForPost(...).Count, which inner-joins Users.
        /// </summary>
        private int GetLikeCount(int postId)
        {
            int count = 0;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                string query = "SELECT COUNT(*) FROM Likes WHERE post_id = @postId";
                SqlCommand cmd = new SqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@postId", postId);
                count = (int)cmd.ExecuteScalar();
            }
            return count;
        }
        /// <summary>
        /// Uses the same newest-first order as GetLikers. ExecuteScalar gives null on no rows,
        /// leaving "someone".
        /// </summary>
        private string GetTopLiker(int postId)
        {
            string topLiker = "someone";
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                string query = @"
            SELECT TOP 1 u.username 
            FROM Likes l 
            JOIN users u ON l.user_id = u.user_id 
            WHERE l.post_id = @postId 
            ORDER BY l.liked_at DESC";
                SqlCommand cmd = new SqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@postId", postId);
                object result = cmd.ExecuteScalar();

                if (result != null)
                    topLiker = result.ToString();
            }
            return topLiker;
        }


        private bool IsLiked(int postId, int userId)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string query = "SELECT COUNT(*) FROM Likes WHERE post_id = @postId AND user_id = @userId";
                SqlCommand cmd = new SqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@postId", postId);
                cmd.Parameters.AddWithValue("@userId", userId);
                conn.Open();
                int result = (int)cmd.ExecuteScalar();
                return (result > 0);
            }
        }

        /// <summary>
        /// Newest first. The inner join omits comments whose author row is missing.
        /// </summary>
        public JsonResult GetComments(int postId)
        {
            var list = new List<object>();

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string q = @"SELECT c.comment_text, u.username
                         FROM Comments c
                         INNER JOIN Users u ON c.user_id = u.user_id
                         WHERE c.post_id = @PostId
                         ORDER BY c.created_at DESC";
                SqlCommand cmd = new SqlCommand(q, conn);
                cmd.Parameters.AddWithValue("@PostId", postId);

                conn.Open();
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    list.Add(new
                    {
                        username = dr["username"].ToString(),
                        text = dr["comment_text"].ToString()
                    });
                }
                conn.Close();
            }

            return Json(list, JsonRequestBehavior.AllowGet);
        }


        [HttpPost]
        public JsonResult PostComment(int postId, string text)
        {
            if (Session["UserId"] == null)
                return Json(new { success = false, message = "Session expired. Please login again." });
            int userId = Convert.ToInt32(Session["UserId"]);
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string q = @"INSERT INTO Comments (post_id, user_id, comment_text, created_at)
                         VALUES (@PostId, @UserId, @Text, GETDATE())";
                SqlCommand cmd = new SqlCommand(q, conn);
                cmd.Parameters.AddWithValue("@PostId", postId);
                cmd.Parameters.AddWithValue("@UserId", userId);
                cmd.Parameters.AddWithValue("@Text", text);
                conn.Open();
                cmd.ExecuteNonQuery();

                // find post owner
                string ownerQ = "SELECT user_id FROM Posts WHERE post_id = @pid";
                using (SqlCommand ownerCmd = new SqlCommand(ownerQ, conn))
                {
                    ownerCmd.Parameters.AddWithValue("@pid", postId);
                    object postOwner = ownerCmd.ExecuteScalar();
                    // A missing post is treated as the commenter's own, which suppresses the
                    // notification.
                    int postOwnerId = postOwner == null ? userId : (int)postOwner;

                    if(postOwnerId != userId)
                    {
                        // The notification text embeds the raw comment in double quotes.
                        string msg = $"commented: \"{text}\"";
                        DatabaseHelper.AddNotification(userId, postOwnerId, "comment", msg);
                    }
                }
                conn.Close();
            }

            return Json(new { success = true });
        }




        private User GetCurrentUser()
        {
            string username = Session["Username"]?.ToString();
            string fullName = Session["FullName"]?.ToString();
            // Unboxes the session value. A missing id becomes 0, and a non-int value throws.
            int userId = (int)(Session["UserId"] ?? 0);

            // With no username in session there is no current user, and Index then falls back to
            // userId 0.
            if (string.IsNullOrEmpty(username)) return null;

            using (var conn = new SqlConnection(connectionString))
            {
                // The lookup is by username. UserId and FullName come from the session, not from
                // this row.
                string query = "SELECT username, profile_picture FROM users WHERE username = @username";
                using (var cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@username", username);
                    conn.Open();
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            string pic = reader["profile_picture"]?.ToString();
                            // This fallback carries the "~/" prefix, unlike the "/Content/..."
                            // fallback in the JSON actions, so it must be resolved as an
                            // app-relative path before use as a URL.
                            pic = string.IsNullOrEmpty(pic) ? "~/Content/images/default.jpg" : pic;

                            return new User
                            {
                                UserId = userId,
                                FullName = fullName,
                                Username = username,
                                ProfilePicture = pic
                            };
                        }
                    }
                }
            }

            return null;
        }

        public ActionResult GetNewMessageCount()
        {
            // Without a session this is 0, so the count is for receiver_id 0.
            int currentUserId = Convert.ToInt32(Session["UserId"]);
            int unreadCount = 0;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string query = "SELECT COUNT(*) FROM Messages WHERE receiver_id = @userId AND is_read = 0";
                SqlCommand cmd = new SqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@userId", currentUserId);
                conn.Open();
                unreadCount = (int)cmd.ExecuteScalar();
            }

            return Json(new { count = unreadCount }, JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        /// New notifications start unread (is_read = 0), timestamped by the database clock.
        /// </summary>
        public static void AddNotification(int senderId, int receiverId, string type, string message)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                string q = @"INSERT INTO Notifications 
                            (sender_user_id, receiver_user_id, type, message, is_read, created_at)
                             VALUES (@sender, @receiver, @type, @message, 0, GETDATE())";
                SqlCommand cmd = new SqlCommand(q, conn);
                cmd.Parameters.AddWithValue("@sender", senderId);
                cmd.Parameters.AddWithValue("@receiver", receiverId);
                cmd.Parameters.AddWithValue("@type", type);
                cmd.Parameters.AddWithValue("@message", message);

                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }


    }

}
