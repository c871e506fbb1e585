/*
 * Builds the session user's own profile page. It redirects to login without a session, and to the
 * alumni profile for the "Alumni" role. Otherwise it fills a SelfProfileModel with follower
 * counts, profile fields and posts. The role lookup and each count open their own connections,
 * while the profile and posts queries share one. It also serves follower and following partials
 * for the session user through DatabaseHelper.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Web.Mvc;
using InstaVibe.Models;

namespace InstaVibe.Controllers
{
    public class SelfProfileController : Controller
    {
        public string connectionString = ConfigurationManager.ConnectionStrings["InstaVibe"].ConnectionString.ToString();

        public ActionResult Index()
        {

            if (Session["UserId"] == null)
            {
                return RedirectToAction("Login", "Account");
            }
               

            int userId = Convert.ToInt32(Session["UserId"]);
            // Falls back to "Student" when no users row exists, so only a stored "Alumni" value
            // redirects.
            string role = GetUserRoleFromDB(userId);

            if (role == "Alumni")
                return RedirectToAction("Index", "AlumniProfile");

            SelfProfileModel user = new SelfProfileModel();
            // Both counts run before the main connection opens, each on a separate connection that
            // is closed on return.
            user.FollowersCount = GetFollowersCount(userId);
            user.FollowingCount = GetFollowingCount(userId);

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();

                string userQuery = "SELECT profile_picture, department, fullname FROM users WHERE user_id = @UserId";
                using (SqlCommand cmd = new SqlCommand(userQuery, con))
                {
                    cmd.Parameters.AddWithValue("@UserId", userId);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // A missing users row leaves the image, department and name at their
                        // defaults.
                        if (reader.Read())
                        {
                            user.ProfileImage = reader["profile_picture"].ToString();
                            user.Department = reader["department"].ToString();
                            user.FullName = reader["fullname"].ToString();
                        }
                    }
                }

            
                user.Posts = new List<PostModel>();
                // Newest first, and unlike the field list alone, post_id is selected so each
                // PostModel carries its id.
                string postQuery = @"
     SELECT p.post_id, p.media_url, p.caption, p.created_at, u.username, u.profile_picture
     FROM Posts p
     INNER JOIN users u ON p.user_id = u.user_id
     WHERE p.user_id = @UserId
     ORDER BY p.created_at DESC";
                using (SqlCommand cmd = new SqlCommand(postQuery, con))
                {
                    cmd.Parameters.AddWithValue("@UserId", userId);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            PostModel post = new PostModel
                            {
                                PostId = Convert.ToInt32(reader["post_id"]),
                                MediaUrl = reader["media_url"].ToString(),
                                Caption = reader["caption"].ToString(),
                                PostDate = Convert.ToDateTime(reader["created_at"]),
                                Username = reader["username"].ToString(),      
                                ProfileImage = reader["profile_picture"].ToString() 
                            };
                            user.Posts.Add(post);
                        }
                    }
                }

                // Taken from the list size, so 4 rows give a PostsCount of 4.
                user.PostsCount = user.Posts.Count;
            }

            // Always true, because this action only ever shows the session user's own profile.
            user.IsCurrentUser = true;

            return View(user);
        }

        // 🔹 Get user role (Staff, Alumni, Student) based on ID
        private string GetUserRoleFromDB(int userId)
        {
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                SqlCommand cmd = new SqlCommand("SELECT user_type FROM users WHERE user_id = @Id", con);
                cmd.Parameters.AddWithValue("@Id", userId);
                object result = cmd.ExecuteScalar();
                // Null only when no row matches. A NULL user_type gives DBNull, whose text is not
                // "Student".
                return result?.ToString() ?? "Student";
            }
        }

        private int GetFollowersCount(int userId)
        {
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                string query = "SELECT COUNT(*) FROM followers WHERE following_user_id = @UserId";
                SqlCommand cmd = new SqlCommand(query, con);
                cmd.Parameters.AddWithValue("@UserId", userId);
                // The connection is opened after the command is built, which is fine because it
                // only has to be open when ExecuteScalar runs.
                con.Open();
                return (int)cmd.ExecuteScalar();
            }
        }

        // 🔹 Following count
        private int GetFollowingCount(int userId)
        {
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                string query = "SELECT COUNT(*) FROM followers WHERE follower_user_id = @UserId";
                SqlCommand cmd = new SqlCommand(query, con);
                cmd.Parameters.AddWithValue("@UserId", userId);
                con.Open();
                return (int)cmd.ExecuteScalar();
            }
        }

        public ActionResult GetFollowers()
        {
            // With no session, the id converts to 0 and the lists are fetched for user 0.
            int userId = Convert.ToInt32(Session["UserId"]);
            var list = DatabaseHelper.GetFollowers(userId);
            // The full path to the shared partial is given, so view lookup does not depend on this
            // controller's folder.
            return PartialView("~/Views/Shared/_FollowListPartial.cshtml", list);
        }

        // 🔹 Partial for Following list
        public ActionResult GetFollowing()
        {
            int userId = Convert.ToInt32(Session["UserId"]);
            var list = DatabaseHelper.GetFollowing(userId);
            return PartialView("~/Views/Shared/_FollowListPartial.cshtml", list);
        }
    }

    
}
