/*
 * Runs the admin side of the site: a super admin login, a sub admin login, and JSON endpoints for
 * managing staff roles, users and posts. Each login reads one row by username, checks the
 * submitted password with Crypto.VerifyHashedPassword, and records the admin kind in
 * Session["AdminType"], which every later action reads. Endpoints for super admins only compare
 * that key directly. User and post endpoints go through IsAuthorized, which also lets in a sub
 * admin whose comma-separated role list in Session["SubAdminRole"] contains the needed task.
 * SubAdmins rows come from CreateSubAdmin or from AssignStaffTasks copying a staff member, and
 * DeleteSubAdmin removes the copied kind by staff id.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Web.Mvc;
using System.Web.Helpers;
using InstaVibe.Models;


namespace InstaVibe.Controllers
{
    /// <summary>
    /// Nothing is kept between requests except Session values, and each action opens and disposes
    /// its own SqlConnection, so actions share no database objects.
    /// </summary>
    public class AdminController : Controller
    {
        /// <summary>
        /// Read each time the controller is constructed. If the "InstaVibe" entry is absent, the
        /// indexer returns null, reading ConnectionString throws, and the controller cannot be
        /// created.
        /// </summary>
        public string connectionString = ConfigurationManager.ConnectionStrings["InstaVibe"].ConnectionString.ToString();

        // ======================================================
        // SUPER ADMIN LOGIN
        // ======================================================
        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Handles the login form post. The GET overload above only renders the empty form.
        /// </summary>
        [HttpPost]
        public ActionResult Index(string username, string password)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // Only the username is matched in SQL, through a parameter. The password check
                // happens in .NET against the stored hash.
                string query = "SELECT * FROM Admins WHERE username=@Username";
                SqlCommand cmd = new SqlCommand(query, conn);

                cmd.Parameters.AddWithValue("@Username", username);

                conn.Open();
                SqlDataReader dr = cmd.ExecuteReader();

                // If no row matches, && short-circuits and verification never runs. An unknown
                // user and a wrong password therefore get the same message. A null password is
                // passed as "" so the verifier always receives a string.
                if (dr.Read() && Crypto.VerifyHashedPassword(dr["password"].ToString(), password ?? ""))
                {
                    // AdminType is the key that Dashboard, the super admin endpoints and
                    // IsAuthorized test. AdminUsername is stored, but no action in this controller
                    // reads it.
                    Session["AdminType"] = "SuperAdmin";
                    Session["AdminUsername"] = username;
                    return RedirectToAction("Dashboard");
                }

                ViewBag.Error = "Invalid username or password!";
                return View();
            }
        }

        // ======================================================
        // SUPER ADMIN DASHBOARD
        // ======================================================
        public ActionResult Dashboard()
        {
            // The null test must come first because calling ToString on a missing entry would
            // throw. Any other value, including "SubAdmin", is sent back to the login page.
            if (Session["AdminType"] == null || Session["AdminType"].ToString() != "SuperAdmin")
                return RedirectToAction("Index");

            return View();
        }


        // ======================================================
        // SUPER ADMIN LOGOUT
        // ======================================================
        public ActionResult Logout()
        {
            // Clear removes every key, including the sub admin keys. A logout here therefore also
            // ends a sub admin session held in the same browser session.
            Session.Clear();
            return RedirectToAction("Index");
        }


        // ======================================================
        // SUB ADMIN LOGIN
        // ======================================================
        public ActionResult SubAdminLogin()
        {
            return View();
        }

        [HttpPost]
        public ActionResult SubAdminLogin(string username, string password)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // Rows whose role is NULL or only spaces are filtered out. Such an account cannot
                // log in even with the correct password.
                string query = @"SELECT sub_admin_id, username, role, password
                                 FROM SubAdmins 
                                 WHERE username=@Username
                                   AND role IS NOT NULL AND LTRIM(RTRIM(role)) <> ''";
                SqlCommand cmd = new SqlCommand(query, conn);

                cmd.Parameters.AddWithValue("@Username", username);

                conn.Open();
                SqlDataReader dr = cmd.ExecuteReader();

                if (dr.Read() && Crypto.VerifyHashedPassword(dr["password"].ToString(), password ?? ""))
                {

                    // The id, username and role are taken from the database row, not from the
                    // form. The role can be a comma list such as "users,posts" written by
                    // AssignStaffTasks, and IsAuthorized splits it later.
                    Session["AdminType"] = "SubAdmin";
                    Session["SubAdminId"] = dr["sub_admin_id"].ToString();
                    Session["SubAdminUsername"] = dr["username"].ToString();
                    Session["SubAdminRole"] = dr["role"].ToString();

                    return RedirectToAction("SubAdminDashboard");
                }

                ViewBag.Error = "Invalid username or password!";
                return View();
            }
        }


        // ======================================================
        // SUB ADMIN DASHBOARD
        // ======================================================
        public ActionResult SubAdminDashboard()
        {
            // A super admin session fails this test as well and is redirected to the sub admin
            // login.
            if (Session["AdminType"] == null || Session["AdminType"].ToString() != "SubAdmin")
                return RedirectToAction("SubAdminLogin");

            // The "users" fallback applies only when the key is missing. A successful login always
            // sets it, and the value may be a comma list rather than a single name.
            ViewBag.Role = Session["SubAdminRole"]?.ToString() ?? "users"; // users / posts / complaints
            ViewBag.Username = Session["SubAdminUsername"]?.ToString();

            return View();
        }


        // ======================================================
        // SUB ADMIN LOGOUT
        // ======================================================
        public ActionResult SubAdminLogout()
        {
            // Like Logout, this clears every key, so a super admin session in the same browser
            // session ends too.
            Session.Clear();
            return RedirectToAction("SubAdminLogin");
        }


        // ======================================================
        // GET SUB ADMINS
        // ======================================================
        public JsonResult GetSubAdmins()
        {
            // On failure the response is an object with an error field instead of an array.
            // Callers must check which shape came back.
            if (Session["AdminType"]?.ToString() != "SuperAdmin")
                return Json(new { error = "Unauthorized" }, JsonRequestBehavior.AllowGet);

            List<SubAdminModel> list = new List<SubAdminModel>();

            // Show ONLY staff that currently have assigned roles (SubAdmins)
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // Sub admins are read from Staffs, not SubAdmins: a staff member counts once
                // assigned_roles is non-blank. staff_id is placed in SubAdminId, so the ids a
                // client sends to DeleteSubAdmin are staff ids.
                string query = @"SELECT staff_id, username, email, assigned_roles
                                 FROM Staffs
                                 WHERE assigned_roles IS NOT NULL AND LTRIM(RTRIM(assigned_roles)) <> ''
                                 ORDER BY staff_id DESC";
                SqlCommand cmd = new SqlCommand(query, conn);

                conn.Open();
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    list.Add(new SubAdminModel
                    {
                        SubAdminId = Convert.ToInt32(dr["staff_id"]),
                        Username = dr["username"].ToString(),
                        Email = dr["email"].ToString(),
                        Role = dr["assigned_roles"].ToString()
                    });
                }
            }

            // AllowGet is required because MVC's JsonResult rejects GET requests unless this flag
            // is given.
            return Json(list, JsonRequestBehavior.AllowGet);
        }


        // ======================================================
        // CREATE SUB ADMIN
        // ======================================================
        [HttpPost]
        public JsonResult CreateSubAdmin(string username, string email, string password, string role)
        {
            if (Session["AdminType"]?.ToString() != "SuperAdmin")
                return Json(new { success = false, message = "Unauthorized" });

            // role must be exactly one of users / posts / complaints
            var allowed = new HashSet<string>(new[] { "users", "posts", "complaints" });
            // The set uses the default ordinal, case-sensitive comparer. "Users" is rejected here,
            // and so is a null role, because Contains(null) is false. AssignStaffTasks ignores
            // case instead.
            if (!allowed.Contains(role))
                return Json(new { success = false, message = "Invalid role." });

            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    // Uniqueness is checked only against SubAdmins usernames. The check and the
                    // insert are separate statements on the same open connection.
                    string check = @"SELECT COUNT(*) FROM SubAdmins WHERE username=@Username";
                    SqlCommand cmd = new SqlCommand(check, conn);
                    cmd.Parameters.AddWithValue("@Username", username);

                    conn.Open();
                    // COUNT(*) comes back from ExecuteScalar as an int, so the direct cast holds.
                    int count = (int)cmd.ExecuteScalar();

                    if (count > 0)
                        return Json(new { success = false, message = "Username already exists." });

                    string insert = @"INSERT INTO SubAdmins (username, email, password, role, created_at)
                                     VALUES (@Username, @Email, @Password, @Role, GETDATE())";
                    SqlCommand cmd2 = new SqlCommand(insert, conn);

                    cmd2.Parameters.AddWithValue("@Username", username);
                    cmd2.Parameters.AddWithValue("@Email", email);
                    // The hash format matches what SubAdminLogin verifies with
                    // Crypto.VerifyHashedPassword. A null password makes HashPassword throw, and
                    // the catch below turns that into a failure message.
                    cmd2.Parameters.AddWithValue("@Password", Crypto.HashPassword(password));
                    cmd2.Parameters.AddWithValue("@Role", role);

                    cmd2.ExecuteNonQuery();
                }

                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                // Any exception from the connection, SQL or hashing becomes success false with the
                // exception text, instead of an error page.
                return Json(new { success = false, message = ex.Message });
            }
        }


        // ======================================================
        // DELETE SUB ADMIN
        // ======================================================
        [HttpPost]
        public JsonResult DeleteSubAdmin(int subAdminId)
        {
            if (Session["AdminType"]?.ToString() != "SuperAdmin")
                return Json(new { success = false, message = "Unauthorized" });

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // The batch finds the staff username for the id, clears that staff member's roles,
                // then deletes the SubAdmins row with that username. If no staff row has the id,
                // @Username stays NULL, the equality test matches no rows, and nothing is deleted.
                string query = @"
DECLARE @Username VARCHAR(50);
SELECT @Username = username FROM Staffs WHERE staff_id=@Id;
UPDATE Staffs SET assigned_roles = NULL WHERE staff_id = @Id;
DELETE FROM SubAdmins WHERE username = @Username;";
                SqlCommand cmd = new SqlCommand(query, conn);

                cmd.Parameters.AddWithValue("@Id", subAdminId);

                conn.Open();
                // The affected row count is not read, so success is reported even when the id
                // matched nothing.
                cmd.ExecuteNonQuery();
            }

            return Json(new { success = true });
        }

        // ======================================================
        // STAFFS MANAGEMENT (ASSIGN TASKS)
        // ======================================================
        public JsonResult GetStaffs()
        {
            if (Session["AdminType"]?.ToString() != "SuperAdmin")
                return Json(new { error = "Unauthorized" }, JsonRequestBehavior.AllowGet);

            var list = new List<object>();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // Every staff member is listed, including those with no roles, so the super admin
                // can pick anyone to assign.
                string query = @"SELECT staff_id, username, email, assigned_roles FROM Staffs ORDER BY staff_id DESC";
                SqlCommand cmd = new SqlCommand(query, conn);
                conn.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        list.Add(new
                        {
                            staffId = Convert.ToInt32(dr["staff_id"]),
                            username = dr["username"].ToString(),
                            email = dr["email"].ToString(),
                            assignedRoles = dr["assigned_roles"] == DBNull.Value ? "" : dr["assigned_roles"].ToString()
                        });
                    }
                }
            }

            return Json(list, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public JsonResult AssignStaffTasks(int staffId, string rolesCsv)
        {
            if (Session["AdminType"]?.ToString() != "SuperAdmin")
                return Json(new { success = false, message = "Unauthorized" });

            // rolesCsv like "users,posts" or "users,posts,complaints" or ""
            var normalized = (rolesCsv ?? "").Trim();

            // allow-list
            var allowed = new HashSet<string>(new[] { "users", "posts", "complaints" }, StringComparer.OrdinalIgnoreCase);
            // Trace for "Users, posts,users,,": the empty entries are dropped, leaving "Users", "
            // posts" and "users". These become "users", "posts", "users", and validParts ends as
            // ["users","posts"]. An entry made only of spaces, as in "users, ,posts", survives the
            // split, trims to "", fails the allow-list and rejects the whole request.
            var parts = normalized.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var validParts = new List<string>();
            foreach (var p in parts)
            {
                var t = p.Trim().ToLower();
                if (!allowed.Contains(t)) return Json(new { success = false, message = "Invalid task selected." });
                // Duplicates are dropped, keeping first-seen order, so the stored list never
                // repeats a role.
                if (!validParts.Contains(t)) validParts.Add(t);
            }

            var finalRoles = string.Join(",", validParts);
            // An empty or all-comma input ends here. This endpoint cannot clear roles;
            // DeleteSubAdmin does that.
            if (string.IsNullOrWhiteSpace(finalRoles))
                return Json(new { success = false, message = "Select at least one task." });

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // One connection serves all four commands below, so it is opened once before them.
                conn.Open();

                // 1) update staff assigned_roles
                string getStaffQuery = @"SELECT staff_id, username, email, password FROM Staffs WHERE staff_id = @Id";
                using (SqlCommand getCmd = new SqlCommand(getStaffQuery, conn))
                {
                    getCmd.Parameters.AddWithValue("@Id", staffId);
                    using (SqlDataReader dr = getCmd.ExecuteReader())
                    {
                        // Returning here disposes the reader, command and connection through the
                        // enclosing using blocks.
                        if (!dr.Read()) return Json(new { success = false, message = "Staff not found." });

                        var username = dr["username"].ToString();
                        var email = dr["email"].ToString();
                        // The staff password is copied exactly as stored in Staffs. SubAdminLogin
                        // later checks it with VerifyHashedPassword, so it has to be in the format
                        // that method accepts.
                        var password = dr["password"].ToString();
                        // SqlConnection allows only one open data reader unless multiple active
                        // result sets are enabled. The reader must close before the next command
                        // runs on this connection.
                        dr.Close();

                        // update staff column
                        string updStaff = @"UPDATE Staffs SET assigned_roles = @Roles WHERE staff_id = @Id";
                        using (SqlCommand updStaffCmd = new SqlCommand(updStaff, conn))
                        {
                            updStaffCmd.Parameters.AddWithValue("@Roles", finalRoles);
                            updStaffCmd.Parameters.AddWithValue("@Id", staffId);
                            updStaffCmd.ExecuteNonQuery();
                        }

                        // 2) upsert into SubAdmins
                        string upsert = @"
IF EXISTS (SELECT 1 FROM SubAdmins WHERE username = @Username)
    UPDATE SubAdmins SET email=@Email, password=@Password, role=@Role WHERE username=@Username;
ELSE
    INSERT INTO SubAdmins (username, email, password, role, created_at)
    VALUES (@Username, @Email, @Password, @Role, GETDATE());";
                        // The upsert is keyed on username. An existing row is overwritten with the
                        // current email, password and the new role list, so reassigning replaces
                        // the old roles instead of merging them.
                        using (SqlCommand upsertCmd = new SqlCommand(upsert, conn))
                        {
                            upsertCmd.Parameters.AddWithValue("@Username", username);
                            upsertCmd.Parameters.AddWithValue("@Email", email);
                            upsertCmd.Parameters.AddWithValue("@Password", password);
                            upsertCmd.Parameters.AddWithValue("@Role", finalRoles);
                            upsertCmd.ExecuteNonQuery();
                        }

                        // 3) notify the staff member
                        string notifMsg = "New tasks assigned: " + finalRoles.Replace(",", ", ");
                        // For "users,posts" the stored message is "New tasks assigned: users,
                        // posts". It is inserted as unread with is_read 0.
                        string notif = @"INSERT INTO StaffNotifications (staff_id, message, is_read, created_at)
                                         VALUES (@Id, @Msg, 0, GETDATE())";
                        using (SqlCommand notifCmd = new SqlCommand(notif, conn))
                        {
                            notifCmd.Parameters.AddWithValue("@Id", staffId);
                            notifCmd.Parameters.AddWithValue("@Msg", notifMsg);
                            notifCmd.ExecuteNonQuery();
                        }
                    }
                }
            }

            // Reached only after all three writes have run. A failure in any of them throws out of
            // the action, because no catch is present.
            return Json(new { success = true });
        }


        // ======================================================
        // GET ALL USERS
        // ======================================================
        public JsonResult GetAllUsers()
        {
            // A sub admin needs "users" in their role list. A super admin always passes.
            if (!IsAuthorized("users"))
                return Json(new { error = "Unauthorized" }, JsonRequestBehavior.AllowGet);

            List<AdminUserModel> list = new List<AdminUserModel>();

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // All users are returned, approved or not. PendingUsers gives the unapproved
                // subset.
                string query = "SELECT user_id, username, email, registration_no FROM Users";
                SqlCommand cmd = new SqlCommand(query, conn);

                conn.Open();
                SqlDataReader dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    list.Add(new AdminUserModel
                    {
                        UserId = Convert.ToInt32(dr["user_id"]),
                        Username = dr["username"].ToString(),
                        Email = dr["email"].ToString(),
                        RegistrationNo = dr["registration_no"].ToString()
                    });
                }
            }

            return Json(list, JsonRequestBehavior.AllowGet);
        }


        // ======================================================
        // DELETE USER 
        // ======================================================
        [HttpPost]
        public JsonResult DeleteUser(int userId)
        {
            if (!IsAuthorized("users"))
                return Json(new { success = false, message = "Unauthorized" });

            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    // All deletes run in one transaction, children before parents. Rows on the
                    // user's posts (reports, likes, comments) are removed before the Posts delete,
                    // because their subqueries find those posts through Posts.user_id. Running the
                    // Posts delete first would leave those rows unmatched. Users is deleted last.
                    string query = @"
                        BEGIN TRANSACTION;
                        BEGIN TRY
                            -- 1. Alumni Profiles
                            DELETE FROM alumni_profiles WHERE user_id = @UserId;
                            
                            -- 2. Friend Requests
                            DELETE FROM FriendRequests WHERE from_user_id = @UserId OR to_user_id = @UserId;
                            
                            -- 3. Followers
                            DELETE FROM followers WHERE follower_user_id = @UserId OR following_user_id = @UserId;
                            
                            -- 4. Messages & ScheduledMessages
                            DELETE FROM Messages WHERE sender_id = @UserId OR receiver_id = @UserId;
                            DELETE FROM ScheduledMessages WHERE sender_id = @UserId OR receiver_id = @UserId;
                            
                            -- 5. Notifications
                            DELETE FROM Notifications WHERE sender_user_id = @UserId OR receiver_user_id = @UserId;
                            
                            -- 6. Reports
                            DELETE FROM Reports WHERE reported_user_id = @UserId OR reported_by_user_id = @UserId;
                            DELETE FROM Reports WHERE post_id IN (SELECT post_id FROM Posts WHERE user_id = @UserId);

                            -- 7. Likes & Comments on the user's posts
                            DELETE FROM Likes WHERE post_id IN (SELECT post_id FROM Posts WHERE user_id = @UserId);
                            DELETE FROM Comments WHERE post_id IN (SELECT post_id FROM Posts WHERE user_id = @UserId);
                            
                            -- 8. Likes & Comments made by the user
                            DELETE FROM Likes WHERE user_id = @UserId;
                            DELETE FROM Comments WHERE user_id = @UserId;
                            
                            -- 9. Opportunities
                            DELETE FROM Opportunities WHERE user_id = @UserId;

                            -- 10. Notes
                            DELETE FROM Notes WHERE UploadedBy = @UserId;

                            -- 11. Posts
                            DELETE FROM Posts WHERE user_id = @UserId;
                            
                            -- 12. Users
                            DELETE FROM Users WHERE user_id = @UserId;

                            COMMIT TRANSACTION;
                        END TRY
                        BEGIN CATCH
                            ROLLBACK TRANSACTION;
                            THROW;
                        END CATCH";
                    SqlCommand cmd = new SqlCommand(query, conn);
                    cmd.Parameters.AddWithValue("@UserId", userId);

                    conn.Open();
                    // The CATCH block rolls back, then THROW re-raises the error. ExecuteNonQuery
                    // therefore throws a SqlException and nothing is deleted. An id that matches
                    // no user deletes nothing and still succeeds.
                    cmd.ExecuteNonQuery();
                }

                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                // The database error text is returned to the client with an "Error: " prefix.
                return Json(new { success = false, message = "Error: " + ex.Message });
            }
        }

        // ======================================================
        // NEW USER APPROVAL MANAGEMENT
        // ======================================================
        public ActionResult PendingUsers()
        {
            // The action is declared as ActionResult but only ever returns JSON, including the
            // unauthorized object.
            if (!IsAuthorized("users")) return Json(new { error = "Unauthorized" }, JsonRequestBehavior.AllowGet);
            List<User> pendingUsers = new List<User>();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
            // Only rows with IsApproved = 0 are returned. ApproveUser and RejectUser each remove a
            // user from this list.
            string query = "SELECT user_id, username, registration_no, email FROM Users WHERE IsApproved = 0";
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    conn.Open();
                    SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        pendingUsers.Add(new User
                        {
                            UserId = Convert.ToInt32(dr["user_id"]),
                            Username = dr["username"].ToString(),
                            RegistrationNo = dr["registration_no"].ToString(),
                            Email = dr["email"].ToString()
                        });
                    }
                }
            }
            return Json(pendingUsers, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public JsonResult ApproveUser(int userId)
        {
            if (!IsAuthorized("users"))
                return Json(new { success = false, message = "Unauthorized" });
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // Setting IsApproved to 1 takes the user out of PendingUsers.
                string query = "UPDATE Users SET IsApproved = 1 WHERE user_id = @userId";
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@userId", userId);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            return Json(new { success = true });
        }

        [HttpPost]
        public JsonResult RejectUser(int userId)
        {
            if (!IsAuthorized("users"))
                return Json(new { success = false, message = "Unauthorized" });
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // Rejected users are deleted
                string query = "DELETE FROM Users WHERE user_id = @userId";
                // Only the Users row is deleted. Unlike DeleteUser, no related tables are cleared
                // first.
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@userId", userId);
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
            return Json(new { success = true });
        }
        // ======================================================
        // GET ALL POSTS (POST MANAGEMENT)
        // ======================================================
        public JsonResult GetAllPosts()
        {
            if (!IsAuthorized("posts"))
                return Json(new { error = "Unauthorized" }, JsonRequestBehavior.AllowGet);

            List<AdminPostModel> list = new List<AdminPostModel>();

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // This is the moderation queue. Posts already accepted or soft-deleted are
                // excluded, so AcceptPost and DeletePost each remove a post from it.
                string query = @"SELECT post_id, user_id, caption, media_url, Accepted, IsDeleted
                                 FROM Posts WHERE Accepted = 0 AND IsDeleted = 0";
                SqlCommand cmd = new SqlCommand(query, conn);

                conn.Open();
                SqlDataReader dr = cmd.ExecuteReader();

                while (dr.Read())
                {
                    list.Add(new AdminPostModel
                    {
                        PostId = Convert.ToInt32(dr["post_id"]),
                        UserId = Convert.ToInt32(dr["user_id"]),
                        Caption = dr["caption"].ToString(),
                        MediaUrl = dr["media_url"].ToString(),
                        Accepted = Convert.ToBoolean(dr["Accepted"]),
                        IsDeleted = Convert.ToBoolean(dr["IsDeleted"])
                    });
                }
            }

            return Json(list, JsonRequestBehavior.AllowGet);
        }


        // ======================================================
        // ACCEPT POST
        // ======================================================
        [HttpPost]
        public JsonResult AcceptPost(int postId)
        {
            if (!IsAuthorized("posts"))
                return Json(new { success = false, message = "Unauthorized" });

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // Accepted becomes 1, and the post leaves the GetAllPosts queue.
                string query = "UPDATE Posts SET Accepted = 1 WHERE post_id=@PostId";
                SqlCommand cmd = new SqlCommand(query, conn);

                cmd.Parameters.AddWithValue("@PostId", postId);

                conn.Open();
                cmd.ExecuteNonQuery();
            }

            return Json(new { success = true });
        }


        // ======================================================
        // DELETE POST
        // ======================================================
        [HttpPost]
        public JsonResult DeletePost(int postId)
        {
            if (!IsAuthorized("posts"))
                return Json(new { success = false, message = "Unauthorized" });

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // This is a soft delete: the row stays in Posts with IsDeleted 1, which hides it
                // from GetAllPosts.
                string query = "UPDATE Posts SET IsDeleted = 1 WHERE post_id=@PostId";
                SqlCommand cmd = new SqlCommand(query, conn);

                cmd.Parameters.AddWithValue("@PostId", postId);

                conn.Open();
                cmd.ExecuteNonQuery();
            }

            return Json(new { success = true });
        }


        // ======================================================
        // AUTH CHECKER FOR SUB ADMINS
        // ======================================================
        private bool IsAuthorized(string requiredRole)
        {
            // Reads the same session key that the two logins set. A missing session gives null and
            // falls through to false.
            string adminType = Session["AdminType"]?.ToString();

            // Super Admin → always allowed
            if (adminType == "SuperAdmin")
                return true;

            // Sub Admin → must have correct role
            if (adminType == "SubAdmin")
            {
                string role = Session["SubAdminRole"]?.ToString() ?? "";
                // For a stored role "users, posts,", the split and trim give {"users","posts"},
                // compared without regard to case. A required "Posts" therefore passes and
                // "complaints" fails. The Where drops entries that were only spaces.
                var roles = role.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(r => r.Trim())
                                .Where(r => !string.IsNullOrEmpty(r))
                                .ToHashSet(StringComparer.OrdinalIgnoreCase);

                return roles.Contains(requiredRole);
            }

            // No session, or any AdminType other than the two known values, is refused.
            return false;
        }
    }
}
