/*
 * Renders another user's profile page for the session user. It redirects to login when there is no
 * session, and to the alumni public profile when the viewed user's role is "Alumni". Otherwise
 * Index opens one connection and runs the profile, posts, follower, following and pending-request
 * queries on it in turn, while the role lookup opens its own connection. It also serves the
 * follower and following list partials, and a JSON list of pending friend requests addressed to
 * the session user.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using InstaVibe.Models;

namespace InstaVibe.Controllers
{
    public class PublicProfileController : Controller
    {
        /// <summary>
        /// Read from the "InstaVibe" connection string entry each time a controller instance is
        /// constructed; every query in this controller uses it.
        /// </summary>
        public string connectionString = ConfigurationManager.ConnectionStrings["InstaVibe"].ConnectionString.ToString();

        // GET: PublicProfile
        public ActionResult Index(int id)
        {

            if (Session["UserId"] == null)
            {
                return RedirectToAction("Login", "Account");
            }
            

 
            // The session value is converted only after the null check above, so this is the
            // logged-in user's id, while id is the profile being viewed.
            int loggedInUserId = Convert.ToInt32(Session["UserId"]);
            // The role lookup runs before any model work, so alumni profiles are redirected
            // without running the queries below.
            string profileUserRole = GetUserRole(id);

           
            // Exact, case-sensitive match; any other role string, including the "Student"
            // fallback, renders the normal profile.
            if (profileUserRole == "Alumni")
                return RedirectToAction("Public", "AlumniProfile", new { id = id });


           


            SelfProfileModel model = new SelfProfileModel();

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();

                //Fetch profile basic info
                string profileQuery = @"SELECT profile_picture, department, fullname 
                                FROM users 
                                WHERE user_id = @UserId";
                using (SqlCommand cmd = new SqlCommand(profileQuery, con))
                {
                    cmd.Parameters.AddWithValue("@UserId", id);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // If no user row matches, UserId and the profile fields keep their
                        // defaults and the page still renders with whatever posts are found.
                        if (reader.Read())
                        {
                            model.UserId = id;
                            model.ProfileImage = reader["profile_picture"].ToString();
                            model.Department = reader["department"].ToString();
                            model.FullName = reader["fullname"].ToString();
                        }
                    }
                }

                //Fetch posts
                model.Posts = new List<PostModel>();
                // Newest posts first. The inner join drops posts whose user_id has no users row,
                // and post_id is not selected here.
                string postQuery = @"
            SELECT p.media_url, p.caption, p.created_at, u.username, u.profile_picture
            FROM Posts p
            INNER JOIN users u ON p.user_id = u.user_id
            WHERE p.user_id = @UserId
            ORDER BY p.created_at DESC";
                using (SqlCommand cmd = new SqlCommand(postQuery, con))
                {
                    cmd.Parameters.AddWithValue("@UserId", id);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            PostModel post = new PostModel
                            {
                                MediaUrl = reader["media_url"].ToString(),
                                Caption = reader["caption"].ToString(),
                                PostDate = Convert.ToDateTime(reader["created_at"]),
                                Username = reader["username"].ToString(),
                                ProfileImage = reader["profile_picture"].ToString()
                            };
                            model.Posts.Add(post);
                        }
                    }
                }

                // Derived from the rows read, so 3 post rows give a PostsCount of 3.
                model.PostsCount = model.Posts.Count;
                // These helpers reuse the open connection. That works only because the posts
                // reader's using block has already closed it, since a connection allows one open
                // reader at a time unless multiple active result sets are enabled.
                model.FollowersCount = GetFollowersCount(id, con);
                model.FollowingCount = GetFollowingCount(id, con);
                model.IsFollowing = DatabaseHelper.IsFollowing(loggedInUserId, id);
                model.HasSentRequest = HasSentFriendRequest(loggedInUserId, id, con);
                // True when the viewed id equals the session id.
                model.IsCurrentUser = (id == loggedInUserId);
            }

      
            return View("Index", model);
        }

        // 🔹 Get role of a given userId
        private string GetUserRole(int userId)
        {
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                SqlCommand cmd = new SqlCommand("SELECT user_type FROM users WHERE user_id = @Id", con);
                cmd.Parameters.AddWithValue("@Id", userId);
                object result = cmd.ExecuteScalar();
                // ExecuteScalar returns null only when no row matches, giving "Student". A row
                // whose user_type is NULL yields DBNull, which is not null, so the fallback does
                // not apply.
                return result?.ToString() ?? "Student";
            }
        }

        // 🔹 Count followers
        private int GetFollowersCount(int userId, SqlConnection con)
        {
            // Counts the rows where this user is the one being followed, which is the user's
            // follower count.
            string query = "SELECT COUNT(*) FROM followers WHERE following_user_id = @UserId";
            using (SqlCommand cmd = new SqlCommand(query, con))

            {
                cmd.Parameters.AddWithValue("@UserId", userId);
                // COUNT(*) always returns an int row, so the cast cannot meet null.
                return (int)cmd.ExecuteScalar();
            }
        }

        // 🔹 Count following
        private int GetFollowingCount(int userId, SqlConnection con)
        {
            // Counts the rows where this user is the follower, which is the number of accounts
            // they follow.
            string query = "SELECT COUNT(*) FROM followers WHERE follower_user_id = @UserId";
            using (SqlCommand cmd = new SqlCommand(query, con))
            {
                cmd.Parameters.AddWithValue("@UserId", userId);
                return (int)cmd.ExecuteScalar();
            }
        }

        // 🔹 Check if friend request already sent
        private bool HasSentFriendRequest(int fromUserId, int toUserId, SqlConnection con)
        {
            // Only requests still 'Pending' count, so accepted or declined requests leave this
            // false.
            string query = @"
         SELECT COUNT(*) 
         FROM FriendRequests 
         WHERE from_user_id = @FromUserId 
           AND to_user_id = @ToUserId 
           AND status = 'Pending'";
            using (SqlCommand cmd = new SqlCommand(query, con))
            {
                cmd.Parameters.AddWithValue("@FromUserId", fromUserId);
                cmd.Parameters.AddWithValue("@ToUserId", toUserId);
                // Uses > 0 rather than == 1, so duplicate pending rows still read as true.
                return (int)cmd.ExecuteScalar() > 0;
            }
        }
        public ActionResult GetFollowers(int userId)
        {
            var list = DatabaseHelper.GetFollowers(userId);
            // Tells the shared partial which of the two lists it is rendering.
            ViewBag.Type = "followers";
            return PartialView("_FollowListPartial", list); // use _FollowListPartial
        }

        public ActionResult GetFollowing(int userId)
        {
            var list = DatabaseHelper.GetFollowing(userId);
            ViewBag.Type = "following";
            return PartialView("_FollowListPartial", list); // use _FollowListPartial
        }

        // Fetch pending friend requests for current user
        public JsonResult GetPendingRequests()
        {
            // There is no session check here. A missing UserId converts to 0, so the query looks
            // for requests addressed to user 0.
            int loggedInUserId = Convert.ToInt32(Session["UserId"]);

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                string query = @"
     SELECT fr.request_id, u.username, u.profile_picture
     FROM FriendRequests fr
     INNER JOIN Users u ON u.user_id = fr.from_user_id
     WHERE fr.to_user_id = @UserId AND fr.status = 'Pending'";

                SqlCommand cmd = new SqlCommand(query, con);
                cmd.Parameters.AddWithValue("@UserId", loggedInUserId);

                SqlDataAdapter da = new SqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                // The connection is already open, so Fill leaves it open for the using block to
                // close.
                da.Fill(dt);

                // request_id is passed through as the raw column object, and Json with AllowGet
                // serializes the projection for GET callers.
                var result = dt.AsEnumerable().Select(row => new
                {
                    requestId = row["request_id"],
                    username = row["username"].ToString(),
                    profilePicture = row["profile_picture"].ToString()
                });

                return Json(result, JsonRequestBehavior.AllowGet);
            }
        }
    }

}
