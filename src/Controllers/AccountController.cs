/*
 * Handles sign-in, registration, password reset and logout for two kinds of account: users, which
 * are read and inserted through the DatabaseHelper instance, and staff, which are read and written
 * with direct SQL on the Staffs table. A successful user login recomputes Student or Alumni from
 * the joining year, fills Session with UserId, Username and FullName, and sets is_online; Logout
 * later reads Session["UserId"] to clear is_online and then ends the session. Staff sessions use
 * separate StaffId, StaffUsername and StaffRoles keys and lead to the staff dashboard. Password
 * reset takes two requests: ForgetPassword stores a GUID token on the user row and mails a link,
 * and ResetPassword changes the password only when the email and token both match.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.Mvc;
using System.Web.Helpers;
using InstaVibe.Models;
using System.Configuration;
using MimeKit;
using MailKit.Net.Smtp;
namespace InstaVibe.Controllers
{
    public class AccountController : Controller
    {
        // Database connection string
        public string connectionString = ConfigurationManager.ConnectionStrings["InstaVibe"].ConnectionString.ToString();
        //Database Helper
        DatabaseHelper db = new DatabaseHelper();
        //Index Action Handling the View on Index
        public ActionResult Index()
        {
            // Renders the login page without setting ViewBag.Role, unlike Login below.
            return View("~/Views/Account/Login.cshtml");
        }
        // GET: Login
        public ActionResult Login(string role)
        {
            // A missing or blank role falls back to "Student", so ?role=Staff keeps "Staff" while
            // ?role= with spaces shows "Student".
            ViewBag.Role = string.IsNullOrWhiteSpace(role) ? "Student" : role;
            return View("~/Views/Account/Login.cshtml");
        }
        // POST: Login
        [HttpPost]
        public ActionResult UserLogin(User model)
        {
            if (model != null)
            {
                // Only null or empty input is rejected here; input made only of spaces goes on to
                // both lookups.
                if (string.IsNullOrEmpty(model.LoginInput))
                {
                    TempData["ErrorMessage"] = "Email or Username cannot be empty.";
                    return View("Login", model);
                }

                // ❶ REGULAR USER LOGIN (email OR username)
                // Calls Database Helper Object to get a user's info based on whether loginInput is email or username
                User user = db.GetUserByEmailOrUsername(model.LoginInput);
                // If user exists and password is correct
                if (user != null && Crypto.VerifyHashedPassword(user.Password, model.Password ?? ""))
                {
                    // The password is verified before approval is checked, so the pending-approval
                    // message only reaches someone who gave the right password; a null password is
                    // compared as "".
                    if (!user.IsApproved)
                    {
                        TempData["ErrorMessage"] = "Your account is pending admin approval. Please wait for approval to login.";
                        return View("Login", model);
                    }

                    // Runs before the session is filled; it may rewrite user_type in the database,
                    // but the user object's own UserType is left unchanged.
                    UpdateStudentAlumniStatus(user);

                    // Store session
                    Session["UserId"] = user.UserId;
                    Session["Username"] = user.Username;
                    Session["FullName"] = user.FullName;

                    // Update online status
                    UpdateUserStatus(user.UserId, true);

                    // The user branch ends here, so the staff lookup below never runs for a user
                    // who logged in.
                    TempData["SuccessMessage"] = "Welcome, " + user.Username + "!";
                    return RedirectToAction("Index", "Home");
                }

                // ❷ STAFF LOGIN TRIAL (ONLY IF USER LOGIN FAILS)
                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    // Reached when no user matched or the user password failed; staff can type
                    // either username or email, and the input is trimmed here but not for the user
                    // lookup above.
                    string sql = @"SELECT staff_id, username, assigned_roles, password
                                          FROM Staffs
                                          WHERE (username=@input OR email=@input)";

                    using (SqlCommand cmd = new SqlCommand(sql, con))
                    {
                        cmd.Parameters.AddWithValue("@input", model.LoginInput.Trim());

                        con.Open();
                        using (SqlDataReader r = cmd.ExecuteReader())
                        {
                            // Only the first returned row is checked against the password.
                            if (r.Read() && Crypto.VerifyHashedPassword(r["password"].ToString(), model.Password ?? ""))
                            {
                                Session["StaffId"] = Convert.ToInt32(r["staff_id"]);
                                Session["StaffUsername"] = r["username"].ToString();
                                // A NULL assigned_roles becomes an empty string; StaffRegister
                                // always inserts NULL, so new staff start with "" here.
                                Session["StaffRoles"] = r["assigned_roles"] == DBNull.Value ? "" : r["assigned_roles"].ToString();

                                return RedirectToAction("Dashboard", "Staff");
                            }
                        }
                    }
                }

                // ❸ Both login attempts failed
                TempData["ErrorMessage"] = "Invalid username/email or password.";
            }

            // Reached when the model is null (no message set) or when both login paths failed;
            // passing the model back refills the form.
            return View("Login", model);
        }

        [HttpGet]
        public ActionResult StaffRegister()
        {
            return View("~/Views/Account/StaffRegister.cshtml");
        }

        [HttpPost]
        public ActionResult StaffRegister(string username, string email, string password, string confirmPassword)
        {
            // confirmPassword is not checked for blankness, but a blank one still fails the match
            // test below unless the password is blank too.
            if (string.IsNullOrWhiteSpace(username) ||
                string.IsNullOrWhiteSpace(email) ||
                string.IsNullOrWhiteSpace(password))
            {
                TempData["ErrorMessage"] = "All fields are required.";
                return RedirectToAction("StaffRegister");
            }

            // Compared exactly and untrimmed, while username and email are trimmed before use.
            if (password != confirmPassword)
            {
                TempData["ErrorMessage"] = "Passwords do not match.";
                return RedirectToAction("StaffRegister");
            }

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();

                // Check duplicates
                string check = "SELECT COUNT(*) FROM Staffs WHERE username=@u OR email=@e";
                // Counts rows where either trimmed value already exists, so a new email paired
                // with a taken username still gives 1 and is rejected.
                using (SqlCommand cmd = new SqlCommand(check, con))
                {
                    cmd.Parameters.AddWithValue("@u", username.Trim());
                    cmd.Parameters.AddWithValue("@e", email.Trim());

                    int exists = Convert.ToInt32(cmd.ExecuteScalar());
                    if (exists > 0)
                    {
                        TempData["ErrorMessage"] = "Username or email already exists.";
                        return RedirectToAction("StaffRegister");
                    }
                }

                // Insert staff
                string insert = @"INSERT INTO Staffs (username, email, password, assigned_roles, created_at)
                                  VALUES (@u, @e, @p, NULL, GETDATE())";

                // Opens no new connection; it reuses the one the duplicate check opened, so the
                // check and the insert run on the same connection.
                using (SqlCommand cmd = new SqlCommand(insert, con))
                {
                    cmd.Parameters.AddWithValue("@u", username.Trim());
                    cmd.Parameters.AddWithValue("@e", email.Trim());
                    // Only the Crypto.HashPassword output is stored, which is the form both login
                    // paths test with VerifyHashedPassword.
                    cmd.Parameters.AddWithValue("@p", Crypto.HashPassword(password));

                    cmd.ExecuteNonQuery();
                }
            }

            TempData["SuccessMessage"] = "Staff account created successfully. Please login.";
            // role=Staff makes the GET Login action set ViewBag.Role to "Staff" for the next page.
            return RedirectToAction("Login", new { role = "Staff" });
        }
        //Handle the Login of the staff
        [HttpPost]
        public ActionResult StaffLogin(string username, string password)
        {
            // Both fields must be non-blank; on failure the user goes back to the staff variant of
            // the login page.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                TempData["ErrorMessage"] = "Username and password are required.";
                return RedirectToAction("Login", new { role = "Staff" });
            }

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                // Unlike the staff fallback in UserLogin, this matches on username only, so an
                // email typed here never finds a row.
                string q = @"SELECT staff_id, username, assigned_roles, password
                                 FROM Staffs 
                                 WHERE username=@u";

                using (SqlCommand cmd = new SqlCommand(q, con))
                {
                    cmd.Parameters.AddWithValue("@u", username.Trim());

                    con.Open();
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        // An unknown username and a wrong password give the same message.
                        if (!r.Read() || !Crypto.VerifyHashedPassword(r["password"].ToString(), password))
                        {
                            TempData["ErrorMessage"] = "Invalid staff username or password.";
                            return RedirectToAction("Login", new { role = "Staff" });
                        }

                        Session["StaffId"] = Convert.ToInt32(r["staff_id"]);
                        Session["StaffUsername"] = r["username"].ToString();
                        Session["StaffRoles"] = r["assigned_roles"] == DBNull.Value ? "" : r["assigned_roles"].ToString();
                    }
                }
            }

            // Session keys here match those set by the staff fallback in UserLogin, so both routes
            // leave the same staff session.
            return RedirectToAction("Dashboard", "Staff");
        }


        // GET: /Account/ForgetPassword
        [HttpGet]
        public ActionResult ForgetPassword()
        {
            return View();
        }

        // POST: /Account/ForgetPassword
        [HttpPost]
        public ActionResult ForgetPassword(ForgetPasswordViewModel model)
        {
            // Check user and generate token
            if (ModelState.IsValid)
            {
                // Generated before the email is known to exist; if none is found, the token is
                // simply unused.
                string token = Guid.NewGuid().ToString();

                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    con.Open();

                    string query = "SELECT COUNT(*) FROM Users WHERE email = @Email";
                    SqlCommand cmd = new SqlCommand(query, con);
                    cmd.Parameters.AddWithValue("@Email", model.Email);

                    // The direct (int) cast works because COUNT(*) returns an int in SQL Server.
                    int count = (int)cmd.ExecuteScalar();

                    if (count > 0)
                    {
                        // Overwrites any earlier token, so only the latest link can pass the token
                        // match in ResetPassword.
                        string updateQuery = @"UPDATE Users
                        SET ResetToken = @Token
                        WHERE email = @Email";
                        SqlCommand update = new SqlCommand(updateQuery, con);
                        update.Parameters.AddWithValue("@Token", token);
                        update.Parameters.AddWithValue("@Email", model.Email);
                        update.ExecuteNonQuery();

                        // Send reset link via email
                        var resetLink = Url.Action("ResetPassword", "Account",
                            new { email = model.Email, token = token }, Request.Url.Scheme);

                        // Url.Action with a scheme gives an absolute URL on the current host that
                        // carries email and token as query values for the GET ResetPassword
                        // action.
                        MimeMessage mail = new MimeMessage();
                        mail.From.Add(new MailboxAddress("Insta Vibe", "noreply@mailer.example"));
                        mail.To.Add(MailboxAddress.Parse(model.Email));
                        mail.Subject = "Password Reset Request";
                        mail.Body = new TextPart("plain") { Text = "Click the link to reset your password:\n" + resetLink };

                        using (SmtpClient smtp = new SmtpClient())
                        {
                            // Host, port and credentials come from appSettings on each request;
                            // int.Parse throws if SmtpPort is missing or not a number, and
                            // StartTls requires the server to upgrade the connection.
                            smtp.Connect(ConfigurationManager.AppSettings["SmtpHost"], int.Parse(ConfigurationManager.AppSettings["SmtpPort"]), MailKit.Security.SecureSocketOptions.StartTls);

                            // Mail account from Web.config
                            smtp.Authenticate(ConfigurationManager.AppSettings["SmtpUser"], ConfigurationManager.AppSettings["SmtpPassword"]);
                            smtp.Send(mail);
                            // Disconnect(true) sends the SMTP QUIT command before the client is
                            // disposed.
                            smtp.Disconnect(true);
                        }
                        ViewBag.Message = "A reset link has been sent to your email.";
                    }
                    else
                    {
                        ViewBag.Message = "Email not found.";
                    }
                }
            }

            // The same view is returned on every path; when ModelState is invalid, no message is
            // set.
            return View(model);
        }

        // GET: /Account/ResetPassword?email=...&token=...
        [HttpGet]
        public ActionResult ResetPassword(string email, string token)
        {
            // Only copies the query values into the model for the form; nothing is checked until
            // the POST.
            return View(new ResetPasswordViewModel { Email = email, Token = token });
        }

        // POST: /Account/ResetPassword
        [HttpPost]
        public ActionResult ResetPassword(ResetPasswordViewModel model)
        {
            // Check if new password and confirm password are same
            if (model.NewPassword != model.ConfirmPassword)
            {
                // Returns before the database is touched, so the token is kept for another try.
                ViewBag.Message = "Passwords do not match!";
                return View(model);
            }
            // If email and token are correct then update else display a message
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                // One UPDATE both checks and applies: it matches only a row whose email and token
                // both agree, and it nulls ResetToken so the same link cannot succeed twice.
                SqlCommand cmd = new SqlCommand("UPDATE Users SET Password=@Password, ResetToken=NULL WHERE Email=@Email AND ResetToken=@Token", con);
                cmd.Parameters.AddWithValue("@Password", Crypto.HashPassword(model.NewPassword));
                cmd.Parameters.AddWithValue("@Email", model.Email);
                cmd.Parameters.AddWithValue("@Token", model.Token);

                // Zero rows means the email and token pair matched nothing, which covers a wrong
                // email, a wrong token and a token already used.
                int rows = cmd.ExecuteNonQuery();
                if (rows > 0)
                {
                    TempData["SuccessMessage"] = "Password updated successfully.";
                  
                }
                else
                {
                    TempData["ErrorMessage"] = "Invalid or expired token.";
                }
            }

            // Both outcomes redirect with no role, so the login page falls back to "Student" and
            // shows the TempData message.
            return RedirectToAction("Login");
        }
        // GET: Register
        public ActionResult Register()
        {
            return View();
        }
        // POST: Register
        // This Action handles the registration of a new user
        // It inserts the new user into the database using Database Helper class
        // If insertion is successful, it notifies the admin about the new user
        // Note: New users are created with IsApproved = false, so they need admin approval before they can log in
        [HttpPost]
        public ActionResult Register(User model)

        {
            // A null model skips everything and just re-renders the login view.
            if (model != null)
            {
                // Newly registered User cannot log in until he has been approved 
                model.IsApproved = false;

 
                // Despite the name, this holds the whole registration number; only its first four
                // characters become the year.
                string year = model.RegistrationNo;

                // For example, "2019CS042" gives 2019, while "CS2019" or a number shorter than
                // four characters gives 0 and is rejected.
                int year1 = ParseJoiningYearFromRegistrationNo(year);
                if (year1 <= 0)
                {
                    TempData["ErrorMessage"] = "Error: Registration failed.";
                    // Both error paths render the Login view, not Register, with the submitted
                    // model.
                    return View("Login", model);
                }
                int curyear = DateTime.Now.Year;
                // Counts four years from joining; a 2019 joiner has gradyear 2023, so in 2023 the
                // role is Student and from 2024 it is Alumni, which matches the rule in
                // UpdateStudentAlumniStatus.
                int gradyear = year1 + 4;


                string role;
                   
                   
                if (curyear > gradyear)
                {
                    role = "Alumni";
                }
                else
                {
                    role = "Student";
                }


                // Both derived values are set on the model before insert, so the stored row
                // already has the joining year and type.
                model.JoiningYear = year1;
                model.UserType = role;

                // Calls Database Helper to insert new user into the database
                bool success = db.InsertUser(model);
                // Displays Appropriate Error or Success Message
                if (success)
                {

                    // Runs only after a successful insert; it swallows its own exceptions, so a
                    // failed notification still reports success.
                    NotifyAdminNewUser(model);

                    TempData["SuccessMessage"] = "Registration successful! Please wait for admin approval before logging in.";
                    return RedirectToAction("Login", "Account");
                }
                else
                {
                   
                    TempData["ErrorMessage"] = "Error: Registration failed.";
                }
      

            }
            // Reached on a failed insert or a null model, with the error message (if any) left in
            // TempData.
            return View("Login", model);
        }
        [HttpPost]
        public JsonResult IsEmailAvailable(string email)
        {
            // Returns JSON false when the lookup finds any user for the value, and true otherwise.
            var existingUser = db.GetUserByEmailOrUsername(email);
            if (existingUser != null)
            {
               
                return Json(false); 
            }
       
            return Json(true); 
        }

        // ---------------------------------------
// STAFF EMAIL AVAILABILITY CHECK (REAL-TIME)
// ---------------------------------------
[HttpPost]
        public JsonResult IsStaffEmailAvailable(string email)
        {
            // A blank email is reported as available without a query.
            if (string.IsNullOrWhiteSpace(email))
                return Json(true);

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                string q = "SELECT COUNT(*) FROM Staffs WHERE email=@e";
                using (SqlCommand cmd = new SqlCommand(q, con))
                {
                    cmd.Parameters.AddWithValue("@e", email.Trim());
                    int count = Convert.ToInt32(cmd.ExecuteScalar());
                    // true only when no staff row has this trimmed email.
                    return Json(count == 0);
                }
            }
        }
        // Handle the Logout of A user
        public ActionResult Logout()
        {
            // Convert.ToInt32 turns a null session value into 0, so logging out without a user
            // session updates user_id 0 and still clears the session.
            int userId = Convert.ToInt32(Session["UserId"]);

            // Mark user offline
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                string query = "UPDATE Users SET is_online = 0 WHERE user_id = @userId";
                SqlCommand cmd = new SqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@userId", userId);
                cmd.ExecuteNonQuery();
            }

            // Clear empties the values at once; Abandon ends the session itself once the request
            // finishes.
            Session.Clear();
            Session.Abandon();
            return RedirectToAction("Login", "Account");
        }

        /// <summary>
        /// Update user online/offline status
        /// </summary>
        private void UpdateUserStatus(int userId, bool isOnline)
        {
            // Called in this controller only from UserLogin with true; Logout clears the flag with
            // its own inline query.
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(
                    "UPDATE Users SET is_online = @IsOnline WHERE user_id = @UserId", conn);
                cmd.Parameters.AddWithValue("@IsOnline", isOnline);
                cmd.Parameters.AddWithValue("@UserId", userId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Notify admin of new user registration
        /// </summary>
        private void NotifyAdminNewUser(User newUser)
        {
            // Any exception is caught and written to the console, so a notification failure never
            // reaches the registration result.
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // Match your AdminNotifications table exactly
                    string query = @"INSERT INTO AdminNotifications 
                           (message, created_at, is_read) 
                           VALUES (@Message, GETDATE(), 0)";

                    // The message text holds the new user's username and email; created_at is set
                    // by the server and is_read starts at 0.
                    SqlCommand cmd = new SqlCommand(query, conn);
                    cmd.Parameters.AddWithValue("@Message",
                        $"New user registration: {newUser.Username} ({newUser.Email})");

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to notify admin: " + ex.Message);
            }
        }
        private void UpdateStudentAlumniStatus(User user)
        {
            // Uses the stored joining year first and parses the registration number only when that
            // value is zero or negative.
            int joiningYear = user.JoiningYear;

            // joining year missing? compute from registration number quickly
            if (joiningYear <= 0)
            {
                joiningYear = ParseJoiningYearFromRegistrationNo(user.RegistrationNo);
            }

            // if still invalid, do nothing
            if (joiningYear <= 0) return;

            // Same four-year rule as Register: a 2020 joiner gets gradYear 2024.
            int gradYear = joiningYear + 4;

            // Uses <=, so a user stays Student through the graduation year itself and becomes
            // Alumni the year after.
            string expectedType = (DateTime.Now.Year <= gradYear) ? "Student" : "Alumni";

            // only update if DB value wrong
            if (!string.Equals((user.UserType ?? "").Trim(), expectedType, StringComparison.OrdinalIgnoreCase))
            {
                // Writes only when the stored type differs after trimming and ignoring case; for
                // example, a stored "student " already counts as "Student" and causes no update.
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    string q = @"UPDATE Users 
                                   SET user_type = @Type 
                                   WHERE user_id = @Id";

                    SqlCommand cmd = new SqlCommand(q, conn);
                    cmd.Parameters.AddWithValue("@Type", expectedType);
                    cmd.Parameters.AddWithValue("@Id", user.UserId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns 0 for anything it cannot read as a year, and both callers treat 0 as invalid.
        /// </summary>
        private int ParseJoiningYearFromRegistrationNo(string registrationNo)
        {
            if (string.IsNullOrWhiteSpace(registrationNo) || registrationNo.Length < 4)
                return 0;

            int year;
            // int.TryParse with default settings allows a leading sign, so "-201..." yields -201,
            // which callers reject as non-positive just like 0.
            return int.TryParse(registrationNo.Substring(0, 4), out year) ? year : 0;
        }

    }
}
