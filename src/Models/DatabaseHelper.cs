/*
 * Runs the site's SQL through ADO.NET, opening a connection from the InstaVibe connection string
 * inside each call and disposing it before the call returns, so no connection spans two calls.
 * Instance methods read and insert users; static ones cover follows, the explore feed, post
 * reports and soft deletion, many of them through the shared helpers ExecuteSelectQuery,
 * ExecuteNonQuery and the private Scalar, which bind values as parameters.
 * HasFiveUniqueReportsOnPost counts the rows InsertReport writes, and DeletePost sets the flag
 * GetExplorePosts filters on.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web.Helpers;

namespace InstaVibe.Models
{
    /// <summary>
    /// Shared data access for the controllers and the Hangfire jobs.
    /// </summary>
    public class DatabaseHelper
    {
        /// <summary>
        /// Read from configuration on every access, so each method opens its own connection; a
        /// missing InstaVibe entry shows up as a NullReferenceException at the first query.
        /// </summary>
        private static string connectionString => ConfigurationManager.ConnectionStrings["InstaVibe"].ConnectionString;

        // Finds a user by email or username; null when there is none.
        public User GetUserByEmailOrUsername(string loginInput)
        {
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                SqlCommand cmd = new SqlCommand("SELECT * FROM Users WHERE email = @input OR username = @input", con);
                // Null input becomes an empty string and surrounding spaces are dropped, so " ann
                // " matches username ann; the one parameter is compared against both columns.
                cmd.Parameters.AddWithValue("@input", (loginInput ?? "").Trim());
                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Only the first matching row is read; when one user's email equals another's
                    // username, which row comes first is left to the database.
                    if (!dr.Read()) return null;
                    // Department and ProfilePicture are not read and stay null; Password carries
                    // the stored value, which InsertUser wrote as a hash, and a NULL joining_year
                    // becomes 0.
                    return new User
                    {
                        UserId = Convert.ToInt32(dr["user_id"]),
                        Username = dr["username"].ToString(),
                        FullName = dr["fullname"].ToString(),
                        Email = dr["email"].ToString(),
                        Password = dr["password"].ToString(),
                        RegistrationNo = dr["registration_no"].ToString(),
                        JoiningYear = dr["joining_year"] == DBNull.Value ? 0 : Convert.ToInt32(dr["joining_year"]),
                        UserType = dr["user_type"].ToString(),
                        IsApproved = Convert.ToBoolean(dr["IsApproved"])
                    };
                }
            }
        }

        /// <summary>
        /// Returns true when the insert affected a row; any exception, whether a failed connection
        /// or a rejected row, is written to the console and turned into false, so callers cannot
        /// tell causes apart.
        /// </summary>
        public bool InsertUser(User user)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    SqlCommand cmd = new SqlCommand(@"INSERT INTO Users
                        (username, fullname, email, password, registration_no, department, user_type, joining_year, IsApproved)
                        VALUES (@username, @fullname, @email, @password, @regNo, @department, @userType, @joiningYear, @isApproved)", con);
                    cmd.Parameters.AddWithValue("@username", user.Username);
                    cmd.Parameters.AddWithValue("@fullname", user.FullName);
                    cmd.Parameters.AddWithValue("@email", user.Email);
                    // The password is hashed here, so callers pass it plain; a null password makes
                    // HashPassword throw, which the catch turns into false.
                    cmd.Parameters.AddWithValue("@password", Crypto.HashPassword(user.Password));
                    cmd.Parameters.AddWithValue("@regNo", user.RegistrationNo);
                    cmd.Parameters.AddWithValue("@department", user.Department);
                    cmd.Parameters.AddWithValue("@userType", user.UserType);
                    cmd.Parameters.AddWithValue("@joiningYear", user.JoiningYear);
                    cmd.Parameters.AddWithValue("@isApproved", user.IsApproved);
                    con.Open();
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("InsertUser failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs a SELECT with optional parameters (null means none) and returns all rows in memory;
        /// the adapter opens and closes the connection itself, which is why no Open call appears.
        /// </summary>
        public static DataTable ExecuteSelectQuery(string query, SqlParameter[] parameters)
        {
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                SqlCommand cmd = new SqlCommand(query, con);
                if (parameters != null) cmd.Parameters.AddRange(parameters);
                DataTable table = new DataTable();
                new SqlDataAdapter(cmd).Fill(table);
                return table;
            }
        }

        public static int ExecuteNonQuery(string query, SqlParameter[] parameters)
        {
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                SqlCommand cmd = new SqlCommand(query, con);
                if (parameters != null) cmd.Parameters.AddRange(parameters);
                con.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        private static object Scalar(string query, params object[] nameValues)
        {
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                SqlCommand cmd = new SqlCommand(query, con);
                for (int i = 0; i < nameValues.Length; i += 2)
                    cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
                con.Open();
                return cmd.ExecuteScalar();
            }
        }

        public static bool IsFollowing(int followerId, int followingId)
        {
            // COUNT(*) always yields one row, so the result is a number; any count above zero,
            // duplicate follow rows included, gives true.
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM followers WHERE follower_user_id = @f AND following_user_id = @t",
                "@f", followerId, "@t", followingId)) > 0;
        }

        /// <summary>
        /// Users who follow userId: rows whose following_user_id is userId, joined to Users on
        /// follower_user_id.
        /// </summary>
        public static List<User> GetFollowers(int userId)
        {
            return GetFollowList("SELECT u.user_id, u.username, u.fullname, u.profile_picture FROM followers f JOIN Users u ON u.user_id = f.follower_user_id WHERE f.following_user_id = @id", userId);
        }

        /// <summary>
        /// Users whom userId follows: the same join in the reverse direction.
        /// </summary>
        public static List<User> GetFollowing(int userId)
        {
            return GetFollowList("SELECT u.user_id, u.username, u.fullname, u.profile_picture FROM followers f JOIN Users u ON u.user_id = f.following_user_id WHERE f.follower_user_id = @id", userId);
        }

        private static List<User> GetFollowList(string query, int userId)
        {
            var list = new List<User>();
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                SqlCommand cmd = new SqlCommand(query, con);
                cmd.Parameters.AddWithValue("@id", userId);
                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        list.Add(new User
                        {
                            UserId = Convert.ToInt32(dr["user_id"]),
                            Username = dr["username"].ToString(),
                            FullName = dr["fullname"].ToString(),
                            ProfilePicture = dr["profile_picture"].ToString()
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Every post not soft-deleted, newest first and without paging, each joined to its
        /// author's username and picture; a NULL caption or media URL becomes an empty string.
        /// </summary>
        public static List<Post> GetExplorePosts()
        {
            var posts = new List<Post>();
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                SqlCommand cmd = new SqlCommand(@"SELECT p.post_id, p.user_id, p.caption, p.media_url, p.created_at, u.username, u.profile_picture
                    FROM Posts p JOIN Users u ON p.user_id = u.user_id
                    WHERE p.IsDeleted = 0 ORDER BY p.created_at DESC", con);
                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        posts.Add(new Post
                        {
                            PostId = Convert.ToInt32(dr["post_id"]),
                            UserId = Convert.ToInt32(dr["user_id"]),
                            Caption = dr["caption"].ToString(),
                            MediaUrl = dr["media_url"].ToString(),
                            CreatedAt = Convert.ToDateTime(dr["created_at"]),
                            Username = dr["username"].ToString(),
                            UserProfilePic = dr["profile_picture"].ToString()
                        });
                    }
                }
            }
            return posts;
        }

        /// <summary>
        /// Deleted posts are found too, since IsDeleted is not checked; an unknown post id makes
        /// Scalar return null, which Convert.ToInt32 turns into 0.
        /// </summary>
        public static int GetUserIdFromPost(int postId)
        {
            return Convert.ToInt32(Scalar("SELECT user_id FROM Posts WHERE post_id = @p", "@p", postId));
        }

        /// <summary>
        /// Each call adds a row, so one user can report a post several times; the timestamp comes
        /// from the database server's clock.
        /// </summary>
        public static void InsertReport(int postId, int reportedUserId, int reporterId, string reason)
        {
            ExecuteNonQuery(@"INSERT INTO Reports (post_id, reported_user_id, reported_by_user_id, reason, reported_at)
                     VALUES (@p, @reported, @reporter, @reason, GETDATE())", new[] {
                new SqlParameter("@p", postId), new SqlParameter("@reported", reportedUserId),
                new SqlParameter("@reporter", reporterId), new SqlParameter("@reason", reason) });
        }

        public static bool HasFiveUniqueReportsOnPost(int postId)
        {
            // Counts distinct reporters, so repeats by one user count once: reports from users 4,
            // 4, 9, 12 and 15 give 4 and return false, and one more different reporter makes it
            // true.
            return Convert.ToInt32(Scalar("SELECT COUNT(DISTINCT reported_by_user_id) FROM Reports WHERE post_id = @p", "@p", postId)) >= 5;
        }

        // Removes a post from view the way the admin does: IsDeleted = 1, which the feed filters.
        public static void DeletePost(int postId)
        {
            // Does nothing and reports nothing when no post has that id or it is already hidden;
            // the affected-row count is discarded.
            ExecuteNonQuery("UPDATE Posts SET IsDeleted = 1 WHERE post_id = @p", new[] { new SqlParameter("@p", postId) });
        }

        /// <summary>
        /// Forwards all four arguments, in the same order, to the static
        /// HomeController.AddNotification.
        /// </summary>
        public static void AddNotification(int senderId, int receiverId, string type, string message)
        {
            InstaVibe.Controllers.HomeController.AddNotification(senderId, receiverId, type, message);
        }
    }
}
