/*
 * Builds and edits an alumni profile page from SQL Server data kept in the session user's account.
 * Index and Public both call LoadAlumniProfile, which opens one connection and fills a model from
 * several queries in turn: base user and alumni fields, the user's posts, follower counts, and,
 * for another viewer, follow and friend-request state. UploadCV and UpdateProfessionalInfo are
 * AJAX posts that first check for an alumni_profiles row, then update it or insert one.
 * GetFollowers and GetFollowing hand list loading to DatabaseHelper and render a shared partial.
 */
using System;
using System.Data.SqlClient;
using System.Web.Mvc;
using InstaVibe.Models;
using System.Configuration;
using System.Collections.Generic;
using System.Web;
using System.IO;

namespace InstaVibe.Controllers

{
    public class AlumniProfileController : Controller
    {
        /// <summary>
        /// Read from the "InstaVibe" entry each time a controller instance is created; if that
        /// entry is absent, the lookup returns null and construction fails.
        /// </summary>
        public string connectionString = ConfigurationManager.ConnectionStrings["InstaVibe"].ConnectionString.ToString();

        // GET: AlumniProfile
        public ActionResult Index()
        {
            if (Session["UserId"] == null)
                return RedirectToAction("Login", "Account");

            // The session value is converted rather than cast, so any stored form that
            // Convert.ToInt32 accepts works.
            int userId = Convert.ToInt32(Session["UserId"]);
            // Profile owner and viewer are the same id here, so LoadAlumniProfile skips the follow
            // and request lookups.
            AlumniProfileModel model = LoadAlumniProfile(userId, userId);
            model.IsCurrentUser = true;
            return View("Index", model);
        }

        // GET: AlumniProfile/Public/5
        public ActionResult Public(int id)
        {
            if (Session["UserId"] == null)
                return RedirectToAction("Login", "Account");

            int viewerUserId = Convert.ToInt32(Session["UserId"]);
            AlumniProfileModel model = LoadAlumniProfile(id, viewerUserId);
            // A user opening their own public link, such as Public(5) while logged in as 5, still
            // gets IsCurrentUser true.
            model.IsCurrentUser = (id == viewerUserId);
            return View("PublicAlumniProfile", model);
        }

        // Load alumni profile data
        private AlumniProfileModel LoadAlumniProfile(int profileUserId, int viewerUserId)
        {
            AlumniProfileModel model = new AlumniProfileModel();

            // The queries below run in sequence on this single connection, and each reader's using
            // block closes it before the next command runs.
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();

                // Get base user info + alumni profile extras
                string query = @"
                    SELECT u.user_id, u.fullname, u.profile_picture, u.department, u.email,
                           ap.job_title, ap.company_name, ap.achievements, ap.cv_url,
                           ap.graduation_year, ap.linkedin_url
                    FROM users u
                    LEFT JOIN alumni_profiles ap ON ap.user_id = u.user_id
                    WHERE u.user_id = @UserId";

                using (SqlCommand cmd = new SqlCommand(query, con))
                {
                    cmd.Parameters.AddWithValue("@UserId", profileUserId);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // If no user row matches, the base fields keep their defaults (UserId
                        // included) while posts and counts are still queried.
                        if (dr.Read())
                        {
                            model.UserId = profileUserId;
                            model.FullName = dr["fullname"].ToString();
                            model.ProfileImage = dr["profile_picture"].ToString();
                            model.Department = dr["department"].ToString();
                            model.Email = dr["email"].ToString();
                            // The LEFT JOIN gives DBNull for these columns when the user has no
                            // alumni_profiles row, and DBNull.ToString() yields an empty string.
                            model.JobTitle = dr["job_title"]?.ToString();
                            model.CompanyName = dr["company_name"]?.ToString();
                            model.Achievements = dr["achievements"]?.ToString();
                            model.CvUrl = dr["cv_url"]?.ToString();
                            model.GraduationYear = dr["graduation_year"]?.ToString();
                            model.LinkedInUrl = dr["linkedin_url"]?.ToString();
                        }
                    }
                }

                // Posts
                model.Posts = new List<PostModel>();
                // Newest first. The join only supplies the author's username and picture, which
                // are the same for every row because the filter is a single user.
                string postsQuery = @"
                    SELECT p.post_id, p.media_url, p.caption, p.created_at,
                           u.username, u.profile_picture
                    FROM Posts p
                    INNER JOIN users u ON p.user_id = u.user_id
                    WHERE p.user_id = @UserId
                    ORDER BY p.created_at DESC";

                using (SqlCommand cmd = new SqlCommand(postsQuery, con))
                {
                    cmd.Parameters.AddWithValue("@UserId", profileUserId);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            model.Posts.Add(new PostModel
                            {
                                PostId = Convert.ToInt32(dr["post_id"]),
                                MediaUrl = dr["media_url"].ToString(),
                                Caption = dr["caption"].ToString(),
                                PostDate = Convert.ToDateTime(dr["created_at"]),
                                Username = dr["username"].ToString(),
                                ProfileImage = dr["profile_picture"].ToString()
                            });
                        }
                    }
                }
                // Taken from the loaded list rather than a separate COUNT query, so it always
                // matches the posts shown.
                model.PostsCount = model.Posts.Count;

                // Followers are rows where this user is the one being followed. Following are rows
                // where this user is the follower.
                model.FollowersCount = GetCount(con, "SELECT COUNT(*) FROM followers WHERE following_user_id = @Id", profileUserId);
                model.FollowingCount = GetCount(con, "SELECT COUNT(*) FROM followers WHERE follower_user_id = @Id", profileUserId);

                // For the owner's own profile, IsFollowing and HasSentRequest are never assigned
                // and keep the model's defaults.
                if (viewerUserId != profileUserId)
                {
                    // Uses DatabaseHelper instead of the open connection, so this check goes
                    // through a separate data path.
                    model.IsFollowing = DatabaseHelper.IsFollowing(viewerUserId, profileUserId);
                    using (SqlCommand cmd = new SqlCommand(
                        "SELECT COUNT(*) FROM FriendRequests WHERE from_user_id = @Id AND to_user_id = @ToId AND status = 'Pending'", con))
                    {
                        cmd.Parameters.AddWithValue("@Id", viewerUserId);
                        cmd.Parameters.AddWithValue("@ToId", profileUserId);
                        // True only for a request from the viewer to the profile owner whose
                        // status is exactly 'Pending'. A request in the opposite direction does
                        // not count.
                        model.HasSentRequest = (int)cmd.ExecuteScalar() > 0;
                    }
                }
            }

            return model;
        }

        private int GetCount(SqlConnection con, string query, int id)
        {
            using (SqlCommand cmd = new SqlCommand(query, con))
            {
                cmd.Parameters.AddWithValue("@Id", id);
                return (int)cmd.ExecuteScalar();
            }
        }

        // ✅ AJAX: Upload CV (PDF only)
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult UploadCV(HttpPostedFileBase cvFile)
        {
            if (Session["UserId"] == null)
                return Json(new { success = false, message = "Not logged in" });

            // A zero-length upload is rejected the same way as a missing file.
            if (cvFile == null || cvFile.ContentLength == 0)
                return Json(new { success = false, message = "No file selected" });

            // Only allow PDF
            string ext = Path.GetExtension(cvFile.FileName).ToLower();
            // The check uses only the lower-cased file name extension, so "CV.PDF" passes and a
            // name with no extension (empty string) fails.
            if (ext != ".pdf")
                return Json(new { success = false, message = "Only PDF allowed" });

            int userId = Convert.ToInt32(Session["UserId"]);

            // Save to /Uploads/CVs/
            string fileName = "cv_" + userId + "_" + DateTime.Now.Ticks + ".pdf";
            string savePath = Server.MapPath("~/Uploads/CVs/" + fileName);
            // Creates the folder on first use and does nothing if it already exists. It runs
            // before SaveAs because saving into a missing folder would fail.
            Directory.CreateDirectory(Server.MapPath("~/Uploads/CVs/"));
            // The file is written to disk before the database changes. If the database step
            // throws, the file stays on disk without a stored URL.
            cvFile.SaveAs(savePath);

            // This is the site-relative form that is stored and returned to the client, while
            // savePath is the physical disk path.
            string cvUrl = "/Uploads/CVs/" + fileName;

            // Save to alumni_profiles table
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();

                // Check if alumni profile row exists
                string checkQuery = "SELECT COUNT(*) FROM alumni_profiles WHERE user_id = @UserId";
                using (SqlCommand checkCmd = new SqlCommand(checkQuery, con))
                {
                    checkCmd.Parameters.AddWithValue("@UserId", userId);
                    int exists = (int)checkCmd.ExecuteScalar();

                    // A count above zero means a row exists, so only cv_url is updated and the
                    // other professional fields are left untouched.
                    if (exists > 0)
                    {
                        // UPDATE
                        string updateQuery = "UPDATE alumni_profiles SET cv_url = @CvUrl WHERE user_id = @UserId";
                        using (SqlCommand cmd = new SqlCommand(updateQuery, con))
                        {
                            cmd.Parameters.AddWithValue("@CvUrl", cvUrl);
                            cmd.Parameters.AddWithValue("@UserId", userId);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // INSERT
                        string insertQuery = "INSERT INTO alumni_profiles (user_id, cv_url) VALUES (@UserId, @CvUrl)";
                        using (SqlCommand cmd = new SqlCommand(insertQuery, con))
                        {
                            cmd.Parameters.AddWithValue("@UserId", userId);
                            cmd.Parameters.AddWithValue("@CvUrl", cvUrl);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }

            return Json(new { success = true, cvUrl = cvUrl });
        }

        // ✅ AJAX: Update professional info
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult UpdateProfessionalInfo(string jobTitle, string companyName,
            string achievements, string graduationYear, string linkedInUrl)
        {
            if (Session["UserId"] == null)
                return Json(new { success = false, message = "Not logged in" });

            int userId = Convert.ToInt32(Session["UserId"]);

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();

                string checkQuery = "SELECT COUNT(*) FROM alumni_profiles WHERE user_id = @UserId";
                using (SqlCommand checkCmd = new SqlCommand(checkQuery, con))
                {
                    checkCmd.Parameters.AddWithValue("@UserId", userId);
                    // Same existence check as UploadCV. It decides between overwriting the five
                    // fields and creating the row.
                    int exists = (int)checkCmd.ExecuteScalar();

                    // Both statements use the same parameter names, so the single parameter block
                    // below serves either one.
                    string query = exists > 0
                        ? @"UPDATE alumni_profiles SET job_title=@JobTitle, company_name=@CompanyName,
                            achievements=@Achievements, graduation_year=@GradYear, linkedin_url=@LinkedIn
                            WHERE user_id=@UserId"
                        : @"INSERT INTO alumni_profiles (user_id, job_title, company_name, achievements, graduation_year, linkedin_url)
                            VALUES (@UserId, @JobTitle, @CompanyName, @Achievements, @GradYear, @LinkedIn)";

                    using (SqlCommand cmd = new SqlCommand(query, con))
                    {
                        cmd.Parameters.AddWithValue("@UserId", userId);
                        // Null form values become empty strings, so an omitted field clears the
                        // stored value instead of leaving it unchanged. An update never touches
                        // cv_url.
                        cmd.Parameters.AddWithValue("@JobTitle", jobTitle ?? "");
                        cmd.Parameters.AddWithValue("@CompanyName", companyName ?? "");
                        cmd.Parameters.AddWithValue("@Achievements", achievements ?? "");
                        cmd.Parameters.AddWithValue("@GradYear", graduationYear ?? "");
                        cmd.Parameters.AddWithValue("@LinkedIn", linkedInUrl ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            return Json(new { success = true });
        }

        public ActionResult GetFollowers(int userId)
        {
            var list = DatabaseHelper.GetFollowers(userId);
            // Both follow actions render this same partial, so DatabaseHelper.GetFollowers and
            // GetFollowing must return a list type the partial accepts.
            return PartialView("~/Views/Shared/_FollowListPartial.cshtml", list);
        }

        public ActionResult GetFollowing(int userId)
        {
            var list = DatabaseHelper.GetFollowing(userId);
            return PartialView("~/Views/Shared/_FollowListPartial.cshtml", list);
        }
    }
}
