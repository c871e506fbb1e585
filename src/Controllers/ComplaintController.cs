/*
 * Runs a complaint portal: students submit complaints with optional image or video uploads, admins
 * list and delete them, change their status and post messages, and students read updates, reply
 * and acknowledge. Every action opens its own SqlConnection; all but Delete first run
 * EnsureComplaintSchema, so the columns and the two side tables (attachments and messages) exist
 * before any query uses them. Admin actions pass through IsAuthorized against the "complaints"
 * role, and student actions rely on Session["UserId"] plus an ownership query against
 * Complaints.user_id. Status changes, admin messages and deletions notify the owning student
 * through NotifyStudent. Unread state lives in ComplaintMessages.is_read_by_student, which the
 * badge count reads and GetMyUpdates or Acknowledge clear.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Mvc;
using InstaVibe.Models;

namespace InstaVibe.Controllers
{
    public class ComplaintController : Controller
    {
        /// <summary>
        /// Read from the "InstaVibe" entry in the application config each time a controller
        /// instance is created; every action builds a fresh SqlConnection from it.
        /// </summary>
        string connectionString = ConfigurationManager.ConnectionStrings["InstaVibe"].ConnectionString;

        /// <summary>
        /// Idempotent DDL batch: each ALTER or CREATE runs only when COL_LENGTH or OBJECT_ID
        /// reports the column or table missing, so calling it on every request changes nothing once
        /// the schema is complete. The caller must pass an already opened connection.
        /// </summary>
        private void EnsureComplaintSchema(SqlConnection con)
        {
            // The added columns are nullable, so rows that already existed keep NULL in status and
            // submitted_at; the readers below map a NULL status to "Submitted" and a non-DateTime
            // submitted_at to an empty string.
            using (var cmd = new SqlCommand(@"
IF COL_LENGTH('Complaints','student_name') IS NULL
    ALTER TABLE Complaints ADD student_name VARCHAR(100) NULL;

IF COL_LENGTH('Complaints','user_id') IS NULL
    ALTER TABLE Complaints ADD user_id INT NULL;

IF COL_LENGTH('Complaints','status') IS NULL
    ALTER TABLE Complaints ADD status VARCHAR(30) NULL CONSTRAINT DF_Complaints_Status DEFAULT('Submitted');

IF COL_LENGTH('Complaints','submitted_at') IS NULL
    ALTER TABLE Complaints ADD submitted_at DATETIME NULL CONSTRAINT DF_Complaints_SubmittedAt DEFAULT(GETDATE());

-- Attachments
IF OBJECT_ID('dbo.ComplaintAttachments','U') IS NULL
BEGIN
    CREATE TABLE dbo.ComplaintAttachments (
        attachment_id INT IDENTITY(1,1) PRIMARY KEY,
        complaint_id INT NOT NULL,
        file_url VARCHAR(400) NOT NULL,
        mime_type VARCHAR(100) NULL,
        created_at DATETIME DEFAULT GETDATE()
    );
END

-- Messages
IF OBJECT_ID('dbo.ComplaintMessages','U') IS NULL
BEGIN
    CREATE TABLE dbo.ComplaintMessages (
        message_id INT IDENTITY(1,1) PRIMARY KEY,
        complaint_id INT NOT NULL,
        sender VARCHAR(20) NOT NULL,
        message VARCHAR(1000) NOT NULL,
        is_read_by_student BIT NOT NULL DEFAULT 0,
        created_at DATETIME DEFAULT GETDATE()
    );
END
", con))
                cmd.ExecuteNonQuery();
        }

        // GET: Complaint portal page
        public ActionResult Index()
        {
            return View();
        }

        // POST: Submit complaint (Rate Limit + Validation)
        [HttpPost]
        public JsonResult Submit(string category, string message, string studentName, bool personalized = false)
        {
            // Basic validation
            if (string.IsNullOrWhiteSpace(message) || string.IsNullOrWhiteSpace(category))
                return Json(new { success = false, message = "Category aur complaint dono required hain." });

            // Backend-side length validation (max 1000 characters ke sath)
            if (message.Length > 1000)
                return Json(new { success = false, message = "Complaint 1000 characters se zyada nahi ho sakti." });

            // Computed before the try block, so it is available to both the rate-limit count and
            // the insert; the raw IP itself is never stored.
            string ipHash = GetIpHash();

            // Resolve identity + status if schema supports it
            int? userId = null;
            // Stays empty when no user can be resolved, so anonymous complaints store "" in
            // student_name and GetAll falls back to the joined Users row (also empty when user_id
            // is NULL).
            string resolvedName = "";

            // Session se userid nikalna
            if (Session["UserId"] != null)
            {
                int tmp;
                // A session value that is not an integer is ignored rather than thrown on, leaving
                // userId null so the username fallback below gets a chance.
                if (int.TryParse(Session["UserId"].ToString(), out tmp))
                    userId = tmp;
            }

            // Any exception from the database or file system in this block is turned into the
            // generic failure JSON in the catch below.
            try
            {
                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    con.Open();

                    // ✅ Ensure schema so complaints can be viewed/updated in admin panel reliably
                    EnsureComplaintSchema(con);

                    // Fallback: resolve userid/name by username from Users table
                    if (!userId.HasValue && Session["Username"] != null)
                    {
                        // Runs only when the session gave no usable id; TOP 1 keeps this to a
                        // single value if the username matches more than one row, and a missing
                        // row leaves userId null.
                        using (SqlCommand resolveUser = new SqlCommand("SELECT TOP 1 user_id FROM Users WHERE username=@u", con))
                        {
                            resolveUser.Parameters.AddWithValue("@u", Session["Username"].ToString());
                            object idScalar = resolveUser.ExecuteScalar();
                            if (idScalar != null && idScalar != DBNull.Value)
                            {
                                userId = Convert.ToInt32(idScalar);
                            }
                        }
                    }

                    if (userId.HasValue)
                    {
                        // The display name is chosen in order: session FullName, then session
                        // Username, then the Users row's fullname, then its username, each trimmed
                        // and skipped when blank.
                        if (Session["FullName"] != null)
                        {
                            resolvedName = (Session["FullName"].ToString() ?? "").Trim();
                        }
                        if (string.IsNullOrWhiteSpace(resolvedName) && Session["Username"] != null)
                        {
                            resolvedName = (Session["Username"].ToString() ?? "").Trim();
                        }
                        if (string.IsNullOrWhiteSpace(resolvedName))
                        {
                            // Only reached when both session names are blank, so most logged-in
                            // submissions avoid this extra query.
                            using (SqlCommand qn = new SqlCommand("SELECT fullname, username FROM Users WHERE user_id=@uid", con))
                            {
                                qn.Parameters.AddWithValue("@uid", userId.Value);
                                using (SqlDataReader rdrU = qn.ExecuteReader())
                                {
                                    if (rdrU.Read())
                                    {
                                        // A blank fullname in the row falls through to the
                                        // username column; if both are NULL or blank the name
                                        // stays "".
                                        resolvedName = (rdrU["fullname"] == DBNull.Value ? "" : rdrU["fullname"].ToString()).Trim();
                                        if (string.IsNullOrWhiteSpace(resolvedName))
                                            resolvedName = (rdrU["username"] == DBNull.Value ? "" : rdrU["username"].ToString()).Trim();
                                    }
                                }
                            }
                        }
                    }

                    // Check rate limit: same IP below 24h only 3 complaints allowed
                    string checkQuery = @"SELECT COUNT(*) FROM Complaints 
                                     WHERE ip_hash = @ipHash 
                                     AND submitted_at >= DATEADD(HOUR, -24, GETDATE())";

                    // Counts complaints from the same IP hash whose submitted_at falls in the last
                    // 24 hours of database-server time; rows with a NULL submitted_at never match
                    // the comparison and so never count.
                    using (SqlCommand cmdCheck = new SqlCommand(checkQuery, con))
                    {
                        cmdCheck.Parameters.AddWithValue("@ipHash", ipHash);
                        int recentCount = (int)cmdCheck.ExecuteScalar();

                        // With 3 matching rows the fourth attempt is rejected here, before
                        // anything is inserted; once the oldest of the three is more than 24 hours
                        // old the count drops to 2 and submission works again.
                        if (recentCount >= 3)
                        {
                            return Json(new { success = false, message = "Aap 24 ghante mein sirf 3 complaints submit kar sakte hain." });
                        }
                    }

                    // All four flags are set to true, so the insert below always includes
                    // student_name, user_id, status and submitted_at.
                    bool hasStudentName = true;
                    bool canUseUserId = true;
                    bool canUseStatus = true;
                    bool canUseSubmittedAt = true;

                    // cols and vals are positional pairs: whatever is added to one list must be
                    // added to the other at the same index, or values land in the wrong columns.
                    var cols = new List<string> { "category", "message", "ip_hash" };
                    var vals = new List<string> { "@category", "@message", "@ipHash" };

                    if (hasStudentName) { cols.Add("student_name"); vals.Add("@studentName"); }
                    if (canUseUserId) { cols.Add("user_id"); vals.Add("@userId"); }
                    if (canUseStatus) { cols.Add("status"); vals.Add("@status"); }
                    // submitted_at takes the literal GETDATE() instead of a parameter, so no
                    // matching AddWithValue call exists for it below.
                    if (canUseSubmittedAt) { cols.Add("submitted_at"); vals.Add("GETDATE()"); }

                    // The second statement returns the identity of the row just inserted in this
                    // scope, which ties the attachment rows to this complaint.
                    string insertQuery = "INSERT INTO Complaints (" + string.Join(",", cols) + ") VALUES (" + string.Join(",", vals) + "); SELECT SCOPE_IDENTITY();";
                    int complaintId;
                    using (SqlCommand cmdInsert = new SqlCommand(insertQuery, con))
                    {
                        cmdInsert.Parameters.AddWithValue("@category", category);
                        cmdInsert.Parameters.AddWithValue("@message", message); // Uses original raw message string
                        cmdInsert.Parameters.AddWithValue("@ipHash", ipHash);

                        if (hasStudentName) cmdInsert.Parameters.AddWithValue("@studentName", resolvedName);
                        // A null userId is sent as DBNull so anonymous complaints store NULL in
                        // user_id rather than failing on a null parameter value.
                        if (canUseUserId) cmdInsert.Parameters.AddWithValue("@userId", (object)userId ?? DBNull.Value);
                        if (canUseStatus) cmdInsert.Parameters.AddWithValue("@status", "Submitted");

                        // SCOPE_IDENTITY() comes back as a numeric value, hence Convert.ToInt32
                        // rather than a direct cast.
                        complaintId = Convert.ToInt32(cmdInsert.ExecuteScalar());
                    }

                    // Handle multiple file uploads - Images and Videos combined (optional)
                    if (Request.Files != null && Request.Files.Count > 0)
                    {
                        // Uploads go to one shared folder under the application root, created on
                        // the first upload if missing.
                        string folder = "~/Uploads/Complaints/";
                        string serverFolder = Server.MapPath(folder);
                        if (!Directory.Exists(serverFolder))
                            Directory.CreateDirectory(serverFolder);

                        for (int i = 0; i < Request.Files.Count; i++)
                        {
                            var file = Request.Files[i];
                            // Empty file inputs arrive as zero-length entries and are skipped
                            // rather than saved.
                            if (file == null || file.ContentLength <= 0) continue;

                            string fileExtension = Path.GetExtension(file.FileName) ?? "";
                            // The MIME type is derived only from the uploaded file name's
                            // extension, using a dummy base name "file", and never from the file
                            // content.
                            string mimeType = System.Web.MimeMapping.GetMimeMapping("file" + fileExtension);
                            if (!IsMediaType(mimeType)) continue;

                            // A GUID in "N" format (32 hex digits) replaces the client's file
                            // name, so uploads cannot collide or choose their own path; only the
                            // original extension is kept.
                            string uniqueFileName = Guid.NewGuid().ToString("N") + fileExtension;
                            string serverPath = Path.Combine(serverFolder, uniqueFileName);

                            file.SaveAs(serverPath);

                            // Application-relative URL (~/Uploads/Complaints/<file>)
                            string fileUrl = Url.Content(folder + uniqueFileName);

                            // One attachment row per saved file, holding the app-relative URL so
                            // the admin and student views can link to it directly.
                            using (SqlCommand cmdAttachment = new SqlCommand(
                                @"INSERT INTO ComplaintAttachments (complaint_id, file_url, mime_type, created_at)
                                  VALUES (@cid, @url, @mime, GETDATE())", con))
                            {
                                cmdAttachment.Parameters.AddWithValue("@cid", complaintId);
                                cmdAttachment.Parameters.AddWithValue("@url", fileUrl);
                                cmdAttachment.Parameters.AddWithValue("@mime", mimeType);
                                cmdAttachment.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The exception detail is discarded; the client only ever sees this fixed message.
                return Json(new { success = false, message = "An error occurred while submitting your complaint. Please try again later." });
            }

            // Reached only when the complaint and every kept attachment have been written.
            return Json(new { success = true, message = "Aapki complaint submit ho gayi. Shukriya!" });
        }

        // GET: Admin side complaint list
        public JsonResult GetAll()
        {
            // Unauthorized callers get a plain object instead of the array, so the client has to
            // check its shape.
            if (!IsAuthorized("complaints"))
                return Json(new { message = "Unauthorized" }, JsonRequestBehavior.AllowGet);

            List<object> complaints = new List<object>();

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();

                // ✅ Safety: ensure expected columns exist so Submit() inserts are not silently failing
                EnsureComplaintSchema(con);

                // Build select that is compatible with old schema
                bool has_student_name = true;
                // These flags are all true, so every optional column and the attachment count
                // subquery are always part of the SELECT.
                bool hasStatus = true;
                bool hasSubmittedAt = true;
                bool hasAttachTable = true;

                // The correlated subquery counts attachments per complaint, and the LEFT JOIN
                // keeps complaints whose user_id is NULL or has no matching user, giving NULL
                // fallback names for them. Ordering is newest submitted_at first.
                string sql = @"SELECT C.complaint_id, C.category, C.message" +
                    (has_student_name ? ", C.student_name" : "") +
                    (hasStatus ? ", C.status" : "") +
                    (hasSubmittedAt ? ", C.submitted_at" : "") +
                    (hasAttachTable ? ", (SELECT COUNT(*) FROM ComplaintAttachments A WHERE A.complaint_id=C.complaint_id) AS attachment_count" : "") +
                    @", U.fullname AS fallback_fullname, U.username AS fallback_username
                                   FROM Complaints C
                                   LEFT JOIN Users U ON U.user_id = C.user_id
                                   ORDER BY " + (hasSubmittedAt ? "C.submitted_at" : "C.complaint_id") + " DESC";

                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    // Rows are read one at a time and projected into anonymous objects that the
                    // JSON serializer turns into the list the admin panel shows.
                    SqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        int complaintId = Convert.ToInt32(rdr["complaint_id"]);
                        int attachCount = hasAttachTable ? Convert.ToInt32(rdr["attachment_count"]) : 0;

                        // The shown name goes student_name, then the user's fullname, then
                        // username, skipping blank values at each step; a complaint with none of
                        // these shows an empty name.
                        string displayName = has_student_name ? (rdr["student_name"] == DBNull.Value ? "" : rdr["student_name"].ToString()) : "";
                        if (string.IsNullOrWhiteSpace(displayName))
                        {
                            displayName = rdr["fallback_fullname"] == DBNull.Value ? "" : rdr["fallback_fullname"].ToString();
                        }
                        if (string.IsNullOrWhiteSpace(displayName))
                        {
                            displayName = rdr["fallback_username"] == DBNull.Value ? "" : rdr["fallback_username"].ToString();
                        }

                        // complaintId is passed through as the raw column value, status falls back
                        // to "Submitted" for NULL, and submittedAt is formatted as day, short
                        // month, year and 12-hour time with AM/PM, or "" when NULL.
                        complaints.Add(new
                        {
                            complaintId = rdr["complaint_id"],
                            category = rdr["category"].ToString(),
                            message = rdr["message"].ToString(),
                            studentName = displayName,
                            status = hasStatus ? (rdr["status"] == DBNull.Value ? "Submitted" : rdr["status"].ToString()) : "Submitted",
                            attachmentCount = attachCount,
                            submittedAt = hasSubmittedAt ? ((rdr["submitted_at"] is DateTime dt) ? dt.ToString("dd MMM yyyy, hh:mm tt") : "") : ""
                        });
                    }
                }
            }

            return Json(complaints, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public JsonResult UpdateStatus(int complaintId, string status)
        {
            if (!IsAuthorized("complaints"))
                return Json(new { success = false, message = "Unauthorized" });

            // Null or padded input is normalized before the whitelist check, so "  Resolved " is
            // accepted as "Resolved".
            status = (status ?? "").Trim();
            string[] allowed = { "Submitted", "In Progress", "Resolved" };
            // The whitelist match is case-sensitive, so "resolved" or any unknown value such as
            // "Closed" resets the complaint to "Submitted" instead of being rejected.
            if (!allowed.Contains(status)) status = "Submitted";

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();

                // ✅ Safety: ensure schema (user_id/status...) exists even on older DBs
                EnsureComplaintSchema(con);

                // Read before the update so the owner can be notified; it is null when the
                // complaint does not exist or has no user_id.
                int? userId = GetComplaintUserId(con, complaintId);

                // A complaint id that matches no row updates nothing, and the method still returns
                // success.
                string sql = "UPDATE Complaints SET status=@s WHERE complaint_id=@id";

                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    cmd.Parameters.AddWithValue("@s", status);
                    cmd.Parameters.AddWithValue("@id", complaintId);
                    cmd.ExecuteNonQuery();
                }

                if (userId.HasValue)
                {
                    // Only complaints tied to a user get a notification; anonymous complaints have
                    // no one to notify.
                    NotifyStudent(userId.Value, $"Admin updated your complaint #{complaintId} status to: {status}");
                }
            }

            return Json(new { success = true });
        }

        // Admin sends a message to a student for a complaint (for personalized threads)
        [HttpPost]
        public JsonResult AdminMessage(int complaintId, string message)
        {
            if (!IsAuthorized("complaints"))
                return Json(new { success = false, message = "Unauthorized" });

            // Whitespace-only messages are rejected after trimming, so no blank admin message is
            // stored.
            message = (message ?? "").Trim();
            if (string.IsNullOrWhiteSpace(message))
                return Json(new { success = false, message = "Message required." });

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                EnsureComplaintSchema(con);

                int? userId = GetComplaintUserId(con, complaintId);

                // Admin messages start as unread (0), which is what the student's badge count and
                // GetMyUpdates look for.
                using (SqlCommand cmd = new SqlCommand(
                    @"INSERT INTO ComplaintMessages (complaint_id, sender, message, is_read_by_student, created_at)
                      VALUES (@cid,'Admin',@msg,0,GETDATE())", con))
                {
                    cmd.Parameters.AddWithValue("@cid", complaintId);
                    cmd.Parameters.AddWithValue("@msg", message);
                    cmd.ExecuteNonQuery();
                }

                if (userId.HasValue)
                {
                    // The full message text is included in the notification as well as stored in
                    // the thread.
                    NotifyStudent(userId.Value, $"Admin asked about your complaint #{complaintId}: {message}");
                }
            }

            return Json(new { success = true });
        }

        // Get a personalized thread (admin)
        public JsonResult GetThread(int complaintId)
        {
            // Read-only for admins: listing a thread does not change is_read_by_student.
            if (!IsAuthorized("complaints"))
                return Json(new { message = "Unauthorized" }, JsonRequestBehavior.AllowGet);

            List<object> list = new List<object>();

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                EnsureComplaintSchema(con);

                // Returns both admin and student messages in ascending order, so the thread reads
                // oldest to newest.
                using (SqlCommand cmd = new SqlCommand(
                    @"SELECT sender, message, created_at
                      FROM ComplaintMessages
                      WHERE complaint_id=@cid
                      ORDER BY created_at ASC", con))
                {
                    cmd.Parameters.AddWithValue("@cid", complaintId);
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            list.Add(new
                            {
                                sender = rdr["sender"].ToString(),
                                message = rdr["message"].ToString(),
                                createdAt = rdr["created_at"] == DBNull.Value ? "" : Convert.ToDateTime(rdr["created_at"]).ToString("dd MMM yyyy, hh:mm tt")
                            });
                        }
                    }
                }
            }

            return Json(list, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Attachment list for one complaint, open to admins and to the student who owns the
        /// complaint.
        /// </summary>
        public JsonResult GetAttachments(int complaintId)
        {
            bool adminOk = IsAuthorized("complaints");
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                EnsureComplaintSchema(con);

                // If not admin, verify complaint belongs to this student
                if (!adminOk && HasColumn(con, "Complaints", "user_id"))
                {
                    // A non-admin without a session user id is rejected before any attachment data
                    // is read.
                    if (Session["UserId"] == null)
                        return Json(new { message = "Unauthorized" }, JsonRequestBehavior.AllowGet);

                    int uid = Convert.ToInt32(Session["UserId"]);
                    // The complaint must carry the caller's user_id; a mismatch or a missing
                    // complaint both give the same "Unauthorized" response.
                    using (SqlCommand check = new SqlCommand("SELECT COUNT(*) FROM Complaints WHERE complaint_id=@id AND user_id=@uid", con))
                    {
                        check.Parameters.AddWithValue("@id", complaintId);
                        check.Parameters.AddWithValue("@uid", uid);
                        if (Convert.ToInt32(check.ExecuteScalar()) == 0)
                            return Json(new { message = "Unauthorized" }, JsonRequestBehavior.AllowGet);
                    }
                }

                var files = new List<object>();
                // Newest attachments first; only url and mimeType are passed to the client, and a
                // NULL mime_type becomes "".
                using (SqlCommand cmd = new SqlCommand(
                    @"SELECT attachment_id, file_url, mime_type, created_at
                      FROM ComplaintAttachments
                      WHERE complaint_id=@id
                      ORDER BY created_at DESC", con))
                {
                    cmd.Parameters.AddWithValue("@id", complaintId);
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            files.Add(new
                            {
                                url = rdr["file_url"].ToString(),
                                mimeType = rdr["mime_type"] == DBNull.Value ? "" : rdr["mime_type"].ToString()
                            });
                        }
                    }
                }

                return Json(files, JsonRequestBehavior.AllowGet);
            }
        }

        // Student unread admin updates (for complaint check sidebar badge)
        public JsonResult GetMyUpdatesCount()
        {
            // Returns a bare 0 for anonymous visitors so the badge renders as empty rather than
            // showing an error object.
            if (Session["UserId"] == null)
                return Json(0, JsonRequestBehavior.AllowGet);

            int uid = Convert.ToInt32(Session["UserId"]);

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                EnsureComplaintSchema(con);

                // Counts only admin messages not yet read, across all complaints owned by the
                // current user.
                string sql = @"SELECT COUNT(*) 
                             FROM ComplaintMessages M
                             JOIN Complaints C ON C.complaint_id = M.complaint_id
                             WHERE C.user_id=@uid AND M.sender='Admin' AND M.is_read_by_student=0";

                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    cmd.Parameters.AddWithValue("@uid", uid);
                    return Json(Convert.ToInt32(cmd.ExecuteScalar()), JsonRequestBehavior.AllowGet);
                }
            }
        }

        // Student updates list (includes latest status + latest admin message)
        public JsonResult GetMyUpdates()
        {
            // Unlike GetMyUpdatesCount, a missing session gets an error object here instead of an
            // empty result.
            if (Session["UserId"] == null)
                return Json(new { message = "Unauthorized" }, JsonRequestBehavior.AllowGet);

            int uid = Convert.ToInt32(Session["UserId"]);

            // ✅ Also mark admin updates as read so sidebar notification disappears
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                EnsureComplaintSchema(con);

                bool hasStatus = true;
                bool hasSubmittedAt = true;
                bool hasAdminThreadTable = true;

                // Lists the student's 20 most recent complaints, each with the newest admin
                // message found by a correlated subquery, or NULL when the admin never wrote.
                string sql = @"SELECT TOP 20 complaint_id, category, message" +
                    (hasStatus ? ", status" : "") +
                    (hasSubmittedAt ? ", submitted_at" : "") +
                    (hasAdminThreadTable ? ", (SELECT TOP 1 message FROM ComplaintMessages WHERE complaint_id=Complaints.complaint_id AND sender='Admin' ORDER BY created_at DESC) AS last_admin_message" : "") +
                    @" FROM Complaints
                              WHERE user_id=@uid
                              ORDER BY " + (hasSubmittedAt ? "submitted_at" : "complaint_id") + " DESC";

                var list = new List<object>();
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    cmd.Parameters.AddWithValue("@uid", uid);
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            int complaintId = Convert.ToInt32(rdr["complaint_id"]);

                            // A NULL subquery result (no admin messages yet) becomes an empty
                            // string for the client.
                            string lastAdminMessage = hasAdminThreadTable ? (rdr["last_admin_message"] == DBNull.Value ? "" : rdr["last_admin_message"].ToString()) : "";

                            list.Add(new
                            {
                                complaintId = complaintId,
                                category = rdr["category"].ToString(),
                                message = rdr["message"].ToString(),
                                status = hasStatus ? (rdr["status"] == DBNull.Value ? "Submitted" : rdr["status"].ToString()) : "Submitted",
                                submittedAt = hasSubmittedAt ? ((rdr["submitted_at"] is DateTime dt) ? dt.ToString("dd MMM yyyy, hh:mm tt") : "") : "",
                                lastAdminMessage = lastAdminMessage
                            });
                        }
                    }
                }

                // mark as read after check (only if message-thread table exists)
                if (hasAdminThreadTable)
                {
                    // Runs after the list has been read and clears every unread admin message of
                    // this user, including messages on complaints beyond the 20 returned, so the
                    // next badge count is 0.
                    using (SqlCommand cmdRead = new SqlCommand(
                        @"UPDATE M SET is_read_by_student=1
                          FROM ComplaintMessages M
                          JOIN Complaints C ON C.complaint_id=M.complaint_id
                          WHERE C.user_id=@uid AND M.sender='Admin' AND M.is_read_by_student=0", con))
                    {
                        cmdRead.Parameters.AddWithValue("@uid", uid);
                        cmdRead.ExecuteNonQuery();
                    }
                }

                return Json(list, JsonRequestBehavior.AllowGet);
            }
        }

        [HttpPost]
        public JsonResult Reply(int complaintId, string message)
        {
            if (Session["UserId"] == null)
                return Json(new { success = false, message = "Unauthorized" });

            int uid = Convert.ToInt32(Session["UserId"]);
            // A null message becomes "" so the blank check below rejects it instead of throwing.
            message = (message ?? "").Trim();
            if (string.IsNullOrWhiteSpace(message))
                return Json(new { success = false, message = "Message required." });

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                EnsureComplaintSchema(con);

                // ownership check
                using (SqlCommand check = new SqlCommand("SELECT COUNT(*) FROM Complaints WHERE complaint_id=@id AND user_id=@uid", con))
                {
                    check.Parameters.AddWithValue("@id", complaintId);
                    check.Parameters.AddWithValue("@uid", uid);
                    // Zero matching rows means the complaint is missing or belongs to someone
                    // else; both are refused before any insert.
                    if (Convert.ToInt32(check.ExecuteScalar()) == 0)
                        return Json(new { success = false, message = "Unauthorized" });
                }

                // Student replies are stored already read (1), and the unread count only looks at
                // sender 'Admin', so replies never raise the student's own badge.
                using (SqlCommand cmd = new SqlCommand(
                    @"INSERT INTO ComplaintMessages (complaint_id, sender, message, is_read_by_student, created_at)
                      VALUES (@cid,'Student',@msg,1,GETDATE())", con))
                {
                    cmd.Parameters.AddWithValue("@cid", complaintId);
                    cmd.Parameters.AddWithValue("@msg", message);
                    cmd.ExecuteNonQuery();
                }
            }

            return Json(new { success = true });
        }

        // Student acknowledges latest update (closes loop + marks admin updates read)
        [HttpPost]
        public JsonResult Acknowledge(int complaintId)
        {
            if (Session["UserId"] == null)
                return Json(new { success = false, message = "Unauthorized" });

            int uid = Convert.ToInt32(Session["UserId"]);

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                EnsureComplaintSchema(con);

                // ownership check
                using (SqlCommand check = new SqlCommand("SELECT COUNT(*) FROM Complaints WHERE complaint_id=@id AND user_id=@uid", con))
                {
                    check.Parameters.AddWithValue("@id", complaintId);
                    check.Parameters.AddWithValue("@uid", uid);
                    if (Convert.ToInt32(check.ExecuteScalar()) == 0)
                        return Json(new { success = false, message = "Unauthorized" });
                }

                // Unlike GetMyUpdates, this clears unread admin messages for this one complaint
                // only.
                using (SqlCommand read = new SqlCommand(@"UPDATE ComplaintMessages
                      SET is_read_by_student=1
                      WHERE complaint_id=@cid AND sender='Admin' AND is_read_by_student=0", con))
                {
                    read.Parameters.AddWithValue("@cid", complaintId);
                    read.ExecuteNonQuery();
                }

                // Appends a fixed acknowledgement text to the thread so admins see in GetThread
                // that the student responded.
                using (SqlCommand msg = new SqlCommand(
                    @"INSERT INTO ComplaintMessages (complaint_id, sender, message, is_read_by_student, created_at)
                      VALUES (@cid,'Student','Acknowledged. I have reviewed your update.',1,GETDATE())", con))
                {
                    msg.Parameters.AddWithValue("@cid", complaintId);
                    msg.ExecuteNonQuery();
                }
            }

            return Json(new { success = true });
        }

        // ---- helpers for schema differences ----
        private static bool TableExists(SqlConnection con, string tableName)
        {
            // OBJECT_ID with type 'U' matches only user tables, and the "dbo." prefix added below
            // limits the lookup to that schema.
            using (SqlCommand cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", con))
            {
                cmd.Parameters.AddWithValue("@t", "dbo." + tableName);
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
        }

        private static bool HasColumn(SqlConnection con, string table, string column)
        {
            // COL_LENGTH returns NULL when either the table or the column is missing, so both
            // cases give false.
            using (SqlCommand cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", con))
            {
                cmd.Parameters.AddWithValue("@t", table);
                cmd.Parameters.AddWithValue("@c", column);
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
        }
        // ---------------- DELETE COMPLAINT ----------------
        [HttpPost]
        public JsonResult Delete(int complaintId)
        {
            // ✅ Hardening: only logged-in admins enabled on "complaints" role can delete
            if (!IsAuthorized("complaints"))
                return Json(new { success = false, message = "Unauthorized" });

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                // This action does not call EnsureComplaintSchema; it checks each side table with
                // TableExists instead, and reads the owner before the row is gone.
                con.Open();

                // If this complaint belongs to a student, notify them so they can see that admin deleted it
                int? userId = GetComplaintUserId(con, complaintId);

                // Delete attachments first (if table exists)
                if (TableExists(con, "ComplaintAttachments"))
                {
                    // Attachment rows are removed before the complaint; the saved files in the
                    // uploads folder are not touched here.
                    using (SqlCommand cmd = new SqlCommand("DELETE FROM ComplaintAttachments WHERE complaint_id=@id", con))
                    {
                        cmd.Parameters.AddWithValue("@id", complaintId);
                        cmd.ExecuteNonQuery();
                    }
                }

                // Delete messages
                if (TableExists(con, "ComplaintMessages"))
                {
                    // Messages for the complaint are removed next, so no thread rows remain for a
                    // deleted complaint.
                    using (SqlCommand cmd = new SqlCommand("DELETE FROM ComplaintMessages WHERE complaint_id=@id", con))
                    {
                        cmd.Parameters.AddWithValue("@id", complaintId);
                        cmd.ExecuteNonQuery();
                    }
                }

                // Then delete complaint
                string sql = "DELETE FROM Complaints WHERE complaint_id = @id";
                // Deleting a missing id affects no rows, and the action still reports success.
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    cmd.Parameters.AddWithValue("@id", complaintId);
                    cmd.ExecuteNonQuery();
                }

                // userId was captured before the deletes, since the Complaints row no longer
                // exists at this point.
                if (userId.HasValue)
                {
                    NotifyStudent(userId.Value, $"Admin deleted your complaint #{complaintId}.");
                }
            }

            return Json(new { success = true });
        }

        private static bool IsMediaType(string mimeType)
        {
            if (string.IsNullOrEmpty(mimeType)) return false;
            if (mimeType.Equals("image/svg+xml", StringComparison.OrdinalIgnoreCase)) return false;
            return mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                || mimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when the user_id column is missing, the complaint does not exist, or its
        /// user_id is NULL, and callers skip notification in all three cases.
        /// </summary>
        private int? GetComplaintUserId(SqlConnection con, int complaintId)
        {
            if (!HasColumn(con, "Complaints", "user_id"))
                return null;
            using (SqlCommand cmd = new SqlCommand("SELECT user_id FROM Complaints WHERE complaint_id=@id", con))
            {
                cmd.Parameters.AddWithValue("@id", complaintId);
                object o = cmd.ExecuteScalar();
                if (o == null || o == DBNull.Value)
                    return null;
                return Convert.ToInt32(o);
            }
        }

        /// <summary>
        /// Wraps DatabaseHelper.AddNotification and swallows any exception, so a failed
        /// notification never changes the result of the action that called it.
        /// </summary>
        private void NotifyStudent(int userId, string msg)
        {
            try
            {
                DatabaseHelper.AddNotification(userId, userId, "complaint", msg);
            }
            catch
            {
                // ignore
            }
        }

        // Helper function to generate SHA-256 Hash
        private string GetIpHash()
        {
            // When no client address is available, every such request hashes the same "unknown"
            // value and so shares one rate-limit bucket.
            string ip = Request.UserHostAddress ?? "unknown";
            using (SHA256 sha256 = SHA256.Create())
            {
                // The IP is joined with a fixed suffix before hashing, so the stored value is not
                // a plain SHA-256 of the address.
                byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(ip + "salt_instavibe"));
                // 32 hash bytes become "AB-CD-..." from BitConverter; removing dashes and
                // lowercasing gives a 64-character hex string, the form compared in the rate-limit
                // query.
                return BitConverter.ToString(bytes).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// SuperAdmin passes for every role; SubAdmin passes only when the required role appears in
        /// the session's role list; every other session, including anonymous ones, is refused.
        /// </summary>
        private bool IsAuthorized(string requiredRole)
        {
            string at = Session["AdminType"]?.ToString();
            if (at == "SuperAdmin") return true;
            if (at == "SubAdmin")
            {
                string roles = Session["SubAdminRole"]?.ToString() ?? "";
                // Roles are comma-separated, trimmed and compared case-insensitively, so "posts,
                // Complaints" grants "complaints", while ",," or an empty string yields an empty
                // set and denies access.
                var roleSet = roles.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).Where(r => !string.IsNullOrEmpty(r)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                return roleSet.Contains(requiredRole);
            }
            return false;
        }
    }
}
