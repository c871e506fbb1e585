/*
 * Serves a course-notes library whose two list pages show every note newest first, with a JSON
 * endpoint that filters notes by keyword, subject and semester. An upload action stores a
 * signed-in user's file and records it in the Notes table. Uploads pass a fixed order of gates
 * (session, non-empty file, extension allowlist, size cap, Windows Defender scan) before the file
 * is moved to a random name under ~/UploadedNotes and its public URL is inserted. Upload outcomes
 * reach the next page through the TempData Error or Success keys. Logout marks the user offline in
 * Users and ends the session.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using InstaVibe.Models;

public class NotesController : Controller
{
    /// <summary>
    /// Read from the InstaVibe configuration entry when the controller is constructed; every action
    /// opens a fresh connection with it.
    /// </summary>
    private readonly string connectionString = ConfigurationManager.ConnectionStrings["InstaVibe"].ConnectionString;

    public ActionResult AllNotes()
    {
        var notes = GetAllNotes();
        // Fixed filter choices handed to the view through ViewBag; SmartNotes shows the same notes
        // without them.
        ViewBag.Subjects = new List<string> {
            "Mathematics", "Physics", "Chemistry", "Biology", "Botany", "Zoology", "English",
            "Urdu", "Economics", "Psychology", "Sociology", "History", "Computer Science",
            "Political Science", "Education", "Statistics"
        };
        ViewBag.Semesters = new List<string> {
            "1st Semester", "2nd Semester", "3rd Semester", "4th Semester",
            "5th Semester", "6th Semester", "7th Semester", "8th Semester"
        };
        return View(notes);
    }

    public ActionResult SmartNotes()
    {
        var notes = GetAllNotes();
        return View(notes);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public ActionResult UploadNote(HttpPostedFileBase file, string title, string courseCode, string subject, string semester)
    {
        // Checked first, so an anonymous request is sent to login before the file is even looked
        // at.
        if (Session["UserId"] == null)
        {
            TempData["Error"] = "You must be logged in to upload notes.";
            return RedirectToAction("Login", "Account");
        }

        var userId = Convert.ToInt32(Session["UserId"]);

        if (file == null || file.ContentLength == 0)
        {
            TempData["Error"] = "Please select a file.";
            return RedirectToAction("AllNotes");
        }

        // Allowed extensions
        string[] allowedExtensions = {
        ".pdf", ".doc", ".docx", ".ppt", ".pptx", ".xls", ".xlsx", ".txt"
    };
        // Lower-cased before the allowlist check, so report.PDF passes as .pdf. A name with no
        // extension yields an empty string, and a null name yields null; both are rejected.
        var ext = Path.GetExtension(file.FileName)?.ToLowerInvariant();
        if (!allowedExtensions.Contains(ext))
        {
            TempData["Error"] = "File type not allowed.";
            return RedirectToAction("AllNotes");
        }
        // That is 52,428,800 bytes; a ContentLength of exactly that is accepted, and one byte more
        // is rejected.
        const int maxBytes = 50 * 1024 * 1024; // 50 MB
        if (file.ContentLength > maxBytes)
        {
            TempData["Error"] = "File too large (max 50 MB).";
            return RedirectToAction("AllNotes");
        }

        // The upload goes to a temporary file first, so the scanner sees it on disk before it
        // reaches the public folder.
        var tempPath = Path.GetTempFileName();
        try
        {
            file.SaveAs(tempPath);
            // Error results, including a timeout or a missing scanner, block the upload just as
            // Infected does; only the message differs.
            var scan = InstaVibe.Services.WindowsDefender.ScanFile(tempPath,timeoutMs:120_000);
            if (scan.Result != InstaVibe.Services.AvScanResult.Clean)
            {
                System.IO.File.Delete(tempPath);
                TempData["Error"] = scan.Result == InstaVibe.Services.AvScanResult.Infected
                    ? "Upload blocked: the file appears to contain a virus."
                    : "Could not scan the file. Please try again.";
                return RedirectToAction("AllNotes");
            }

            var root = Server.MapPath("~/UploadedNotes");
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // upload is harmless.
            Directory.CreateDirectory(root);

            // The stored name is 32 hex digits from a new GUID plus the checked extension. The
            // client's file name never reaches the disk path, and two uploads do not collide in
            // practice.
            var safeName = $"{Guid.NewGuid():N}{ext}";
            var destPath = Path.Combine(root, safeName);
            System.IO.File.Move(tempPath, destPath);

            // The app-relative URL, not the disk path, is what goes into FilePath.
            var publicUrl = Url.Content($"~/UploadedNotes/{safeName}");

            using (var conn = new SqlConnection(connectionString))
            using (var cmd = new SqlCommand(@"
                INSERT INTO Notes (Title, CourseCode, Subject, Semester, FilePath, UploadedBy, UploadedAt)
                VALUES (@Title, @CourseCode, @Subject, @Semester, @FilePath, @UploadedBy, GETDATE());
            ", conn))
            {
                // A null title, course code, subject or semester is written as SQL NULL.
                cmd.Parameters.AddWithValue("@Title", title ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@CourseCode", courseCode ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Subject", subject ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Semester", semester ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@FilePath", publicUrl);
                cmd.Parameters.AddWithValue("@UploadedBy", userId);
                conn.Open();
                cmd.ExecuteNonQuery();
            }

            TempData["Success"] = "File uploaded successfully!";
            return RedirectToAction("AllNotes");
        }
        catch (Exception ex)
        {
            // After a successful move the temp path no longer exists, so this only removes a file
            // that never left the temporary folder.
            if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath);
            TempData["Error"] = "Upload failed: " + ex.Message;
            return RedirectToAction("AllNotes");
        }
    }

    // ✅ Search Notes (no HttpPost needed; it's a GET action)
    public JsonResult SearchNotes(string keyword, string subject, string semester)
    {
        var notes = new List<NotesModel>();
        using (var conn = new SqlConnection(connectionString))
        {
            conn.Open();
            // WHERE 1=1 lets each optional filter be appended with a plain AND, whatever
            // combination is present.
            string query = "SELECT * FROM Notes WHERE 1=1";

            // One @Keyword parameter serves all four LIKE tests. For example, a keyword of calc is
            // sent as %calc% and matches anywhere in title, subject, semester or course code.
            if (!string.IsNullOrEmpty(keyword))
                query += " AND (Title LIKE @Keyword OR Subject LIKE @Keyword OR Semester LIKE @Keyword OR CourseCode LIKE @Keyword)";
            // An empty value or the literal All means no filter on that column; otherwise the
            // match is exact.
            if (!string.IsNullOrEmpty(subject) && subject != "All")
                query += " AND Subject = @Subject";
            if (!string.IsNullOrEmpty(semester) && semester != "All")
                query += " AND Semester = @Semester";

            using (var cmd = new SqlCommand(query, conn))
            {
                // Each parameter is added under the same condition that appended its clause, so
                // the SQL text and the parameter set always agree.
                if (!string.IsNullOrEmpty(keyword))
                    cmd.Parameters.AddWithValue("@Keyword", "%" + keyword + "%");
                if (!string.IsNullOrEmpty(subject) && subject != "All")
                    cmd.Parameters.AddWithValue("@Subject", subject);
                if (!string.IsNullOrEmpty(semester) && semester != "All")
                    cmd.Parameters.AddWithValue("@Semester", semester);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        notes.Add(new NotesModel
                        {
                            Id = Convert.ToInt32(reader["Id"]),
                            Title = reader["Title"].ToString(),
                            FilePath = reader["FilePath"].ToString(),
                            Subject = reader["Subject"].ToString(),
                            Semester = reader["Semester"].ToString(),
                            CourseCode = reader["CourseCode"].ToString(),
                            UploadedBy = Convert.ToInt32(reader["UploadedBy"]),
                            UploadedAt = Convert.ToDateTime(reader["UploadedAt"])
                        });
                    }
                }
            }
        }

        // AllowGet is required for MVC to return JSON to a GET request. Rows arrive in whatever
        // order the database returns, since this query has no ORDER BY.
        return Json(notes, JsonRequestBehavior.AllowGet);
    }

    private List<NotesModel> GetAllNotes()
    {
        var notes = new List<NotesModel>();
        using (var conn = new SqlConnection(connectionString))
        {
            conn.Open();
            // Newest uploads come first, and every row is mapped into memory before the list is
            // returned.
            string query = "SELECT * FROM Notes ORDER BY UploadedAt DESC";
            using (var cmd = new SqlCommand(query, conn))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        notes.Add(new NotesModel
                        {
                            Id = Convert.ToInt32(reader["Id"]),
                            Title = reader["Title"].ToString(),
                            FilePath = reader["FilePath"].ToString(),
                            Subject = reader["Subject"].ToString(),
                            Semester = reader["Semester"].ToString(),
                            CourseCode = reader["CourseCode"].ToString(),
                            UploadedBy = Convert.ToInt32(reader["UploadedBy"]),
                            UploadedAt = Convert.ToDateTime(reader["UploadedAt"])
                        });
                    }
                }
            }
        }
        return notes;
    }

    public ActionResult Logout()
    {
        // Clear user presence in database
        if (Session["UserId"] != null)
        {
            // The id is read here because the session is cleared below, and afterwards it is gone.
            int userId = Convert.ToInt32(Session["UserId"]);
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                string query = "UPDATE Users SET is_online = 0 WHERE user_id = @userId";
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@userId", userId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // Clear all session variables
        Session.Clear();
        // Clear empties the values for the rest of this request, and Abandon ends the session so
        // the next request starts a new one.
        Session.Abandon();

        return RedirectToAction("Login", "Account");
    }
}
