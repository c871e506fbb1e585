/*
 * Serves the staff area, gated on Session["StaffId"] rather than the user session key. Dashboard
 * reads the staff member's comma-separated assigned_roles and unread notification count into
 * ViewBag. GetNotifications returns the latest 50 notifications as JSON for AJAX calls, and
 * MarkAllAsRead flags all of them. Logout removes the staff session keys and returns to the staff
 * login.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Mvc;

namespace InstaVibe.Controllers
{
    public class StaffController : Controller
    {
        /// <summary>
        /// Read once per controller instance from the "InstaVibe" connection string entry.
        /// </summary>
        private readonly string connectionString =
            ConfigurationManager.ConnectionStrings["InstaVibe"].ConnectionString.ToString();

        public ActionResult Dashboard()
        {
            if (Session["StaffId"] == null)
                return RedirectToAction("Login", "Account", new { role = "Staff" });

            int staffId = Convert.ToInt32(Session["StaffId"]);

            string rolesRaw = "";
            int unreadCount = 0;

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();

                // Get assigned_roles
                using (SqlCommand cmd = new SqlCommand("SELECT assigned_roles FROM Staffs WHERE staff_id=@id", con))
                {
                    cmd.Parameters.AddWithValue("@id", staffId);
                    object obj = cmd.ExecuteScalar();
                    // A missing staff row gives null and a NULL column gives DBNull; both become
                    // an empty string, which yields an empty roles list.
                    rolesRaw = (obj == null || obj == DBNull.Value) ? "" : obj.ToString();
                }

                // Unread notifications count
                using (SqlCommand cmd2 = new SqlCommand("SELECT COUNT(*) FROM StaffNotifications WHERE staff_id=@id AND is_read=0", con))
                {
                    cmd2.Parameters.AddWithValue("@id", staffId);
                    // COUNT(*) always returns a value, so the count is 0 when nothing is unread.
                    unreadCount = Convert.ToInt32(cmd2.ExecuteScalar());
                }
            }

            // Clean roles (unique + trimmed)
            var roles = rolesRaw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                               .Select(r => r.Trim().ToLower())
                               .Where(r => !string.IsNullOrWhiteSpace(r))
                               .Distinct()
                               .ToList();

            // ViewBag for header & roles
            ViewBag.Username = Session["StaffUsername"]?.ToString();
            // The split, trim, lowercase and distinct steps mean " Admin, moderator,,admin "
            // becomes ["admin","moderator"]. The empty entry is dropped by the split, and entries
            // that are blank after trimming are dropped by the Where, so the view must compare
            // against lowercase names.
            ViewBag.Roles = roles;
            ViewBag.UnreadCount = unreadCount;

            return View();
        }

        // AJAX for notifications
        public JsonResult GetNotifications()
        {
            if (Session["StaffId"] == null)
                return Json(new { error = "Unauthorized" }, JsonRequestBehavior.AllowGet);

            int staffId = Convert.ToInt32(Session["StaffId"]);
            var list = new List<object>();

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                // Only the 50 newest notifications are returned, newest first.
                string sql = @"SELECT TOP 50 notification_id, message, is_read, created_at
                             FROM StaffNotifications
                             WHERE staff_id=@id
                             ORDER BY created_at DESC";

                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    cmd.Parameters.AddWithValue("@id", staffId);
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            list.Add(new
                            {
                                id = Convert.ToInt32(r["notification_id"]),
                                message = r["message"].ToString(),
                                is_read = Convert.ToBoolean(r["is_read"]),
                                created_at = Convert.ToDateTime(r["created_at"]).ToString("dd MMM yyyy, hh:mm tt")
                            });
                        }
                    }
                }
            }

            return Json(list, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult MarkAllAsRead()
        {
            if (Session["StaffId"] == null)
                return new HttpStatusCodeResult(401);

            int staffId = Convert.ToInt32(Session["StaffId"]);

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                using (SqlCommand cmd = new SqlCommand("UPDATE StaffNotifications SET is_read=1 WHERE staff_id=@id", con))
                {
                    cmd.Parameters.AddWithValue("@id", staffId);
                    // Marks every notification for this staff member as read, not just the 50
                    // listed.
                    cmd.ExecuteNonQuery();
                }
            }

            return new HttpStatusCodeResult(200);
        }

        public ActionResult Logout()
        {
            // Only the staff keys are removed, so any user session keys in the same session
            // remain.
            Session.Remove("StaffId");
            Session.Remove("StaffUsername");
            Session.Remove("StaffRoles");
            return RedirectToAction("Login", "Account", new { role = "Staff" });
        }
    }
}
