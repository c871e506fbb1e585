/*
 * Accepts a post report from the session user and records it through DatabaseHelper. The post is
 * deleted once the helper finds five unique reports on it. Every outcome returns JSON with
 * success, removed and message fields, including a missing session and any exception.
 */
using System;
using System.Data.SqlClient;
using System.Web.Mvc;
using InstaVibe.Models;

namespace InstaVibe.Controllers
{
    public class ReportController : Controller
    {
        // Submit report
        [HttpPost]
        public JsonResult SubmitReport(int postId, string reason)
        {
            try
            {
                if (Session["UserId"] == null)
                    return Json(new { success = false, removed = false, message = "Session expired. Please login again." });
                int reporterId = Convert.ToInt32(Session["UserId"]);
                // The reported user is taken from the post itself, not from the request.
                int reportedUserId = DatabaseHelper.GetUserIdFromPost(postId);

                DatabaseHelper.InsertReport(postId, reportedUserId, reporterId, reason);

                // Check if 5 unique reports for this post exist then remove
                bool deleted = DatabaseHelper.HasFiveUniqueReportsOnPost(postId);
                if (deleted)
                {
                    // The check and deletion run after the insert, so the current report counts
                    // toward the five.
                    DatabaseHelper.DeletePost(postId);
                    return Json(new { success = true, removed = true, message = "This post has been removed after 5 reports." });
                }

                return Json(new { success = true, removed = false, message = "Report submitted successfully." });
            }
            catch (Exception ex)
            {
                // The exception text is returned to the caller inside message.
                return Json(new { success = false, removed = false, message = "Something went wrong: " + ex.Message });
            }
        }
    }
}
