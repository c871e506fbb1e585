/*
 * Drives the account pages over HTTP through Site clients, then checks the result in the returned
 * HTML or redirect and directly in the database through Site.Scalar. Most tests start from a fresh
 * account: Approved registers one and approves it so it can sign in, and tests that need a pending
 * account call Register alone. Clients built with followRedirects: false let a test read the
 * Location header of a login or logout instead of the page it leads to. The forgotten-password
 * tests read the mailed message through MailTo, then post the token it carries back to the reset
 * form.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

// Account/*: register, login, logout, staff accounts, forgotten password.
public class AccountTests
{
    /// <summary>
    /// Captured once when the class is first used, so every test computes joining years and
    /// registration numbers from the same year.
    /// </summary>
    static readonly int Year = DateTime.Now.Year;

    /// <summary>
    /// Returns null when the response has no Location header, which tells a failed login (page
    /// rendered, no redirect) apart from a redirect.
    /// </summary>
    static string Location(HttpResponseMessage r) => r.Headers.Location?.ToString();

    /// <summary>
    /// Reads the is_online flag straight from Users; Convert.ToInt32 accepts the numeric or boolean
    /// type the driver returns, and only 1 counts as online.
    /// </summary>
    static bool Online(string username) => Convert.ToInt32(Site.Scalar("SELECT is_online FROM Users WHERE username = @p0", username)) == 1;

    // The SMTP stand-in writes each message to .run/smtp/mail/<time>-<recipient>.eml under the repo root.
    static string MailTo(string email, [CallerFilePath] string src = "")
    {
        // CallerFilePath sets src to this source file's path at compile time, so the two '..'
        // steps climb from the test project folder to the repo root whatever the working directory
        // is.
        string dir = Path.Combine(Path.GetDirectoryName(src), "..", "..", ".run", "smtp", "mail");
        // Single throws unless exactly one message for this address exists, so each test must mail
        // a fresh address; the '*-' prefix skips the time part of the file name.
        return File.ReadAllText(Directory.GetFiles(dir, "*-" + email + ".eml").Single());
    }

    /// <summary>
    /// Passes joiningYear through to Site.Register unchanged, then approves the user so the
    /// returned credentials can log in.
    /// </summary>
    static async Task<(string Username, string Email, string Password)> Approved(int joiningYear = 0)
    {
        var u = await new Site().Register(joiningYear);
        await Site.Approve(u.Username);
        return u;
    }

    [Fact]
    public async Task Register_NewStudentIsPendingAndAdminIsNotified()
    {
        var site = new Site();
        string username = Site.Unique("reg"), email = username + "@campus.example";
        // The registration number starts with last year's number; the next test shows that a
        // number without that year part is refused.
        string html = await site.Post("/Account/Register", ("Username", username), ("FullName", "Reg Student"), ("Email", email),
            ("Password", "pw1"), ("RegistrationNo", Year - 1 + "-CS-045"), ("Department", "Computer Science"));

        Assert.Contains("Registration successful! Please wait for admin approval", html);
        Assert.Equal("Student", Site.Scalar("SELECT user_type FROM Users WHERE username = @p0", username));
        // New accounts start with IsApproved 0 until an admin acts.
        Assert.Equal(0, Convert.ToInt32(Site.Scalar("SELECT IsApproved FROM Users WHERE username = @p0", username)));
        // Checks only that the stored password differs from the typed text, not how it is
        // transformed.
        Assert.NotEqual("pw1", Site.Scalar("SELECT password FROM Users WHERE username = @p0", username));
        // COUNT(*) comes back as a long, hence 1L; exactly one notification with this exact
        // message must exist.
        Assert.Equal(1L, Site.Scalar("SELECT COUNT(*) FROM AdminNotifications WHERE message = @p0",
            $"New user registration: {username} ({email})"));
    }

    [Fact]
    public async Task Register_TypeFollowsJoiningYear_AndEmailAvailability()
    {
        var site = new Site();
        // Five years back must give Alumni and four years back Student, so the boundary lies
        // between these two values.
        var alumnus = await site.Register(Year - 5);
        var lastStudentYear = await site.Register(Year - 4);
        Assert.Equal("Alumni", Site.Scalar("SELECT user_type FROM Users WHERE username = @p0", alumnus.Username));
        Assert.Equal(Year - 5, Convert.ToInt32(Site.Scalar("SELECT joining_year FROM Users WHERE username = @p0", alumnus.Username)));
        Assert.Equal("Student", Site.Scalar("SELECT user_type FROM Users WHERE username = @p0", lastStudentYear.Username));

        // IsEmailAvailable answers with a bare JSON boolean: false for an email already
        // registered, true for an unused one.
        Assert.False((await site.PostJson("/Account/IsEmailAvailable", ("email", alumnus.Email))).GetBoolean());
        Assert.True((await site.PostJson("/Account/IsEmailAvailable", ("email", Site.Unique("new") + "@campus.example"))).GetBoolean());

        string bad = Site.Unique("reg");
        // A registration number without the leading year is refused, and the count below confirms
        // no Users row was created.
        Assert.Contains("Error: Registration failed.", await site.Post("/Account/Register", ("Username", bad), ("FullName", "Bad"),
            ("Email", bad + "@campus.example"), ("Password", "pw1"), ("RegistrationNo", "CS-45"), ("Department", "Computer Science")));
        Assert.Equal(0L, Site.Scalar("SELECT COUNT(*) FROM Users WHERE username = @p0", bad));
    }

    [Fact]
    public async Task Login_ByUsernameAfterApproval_StartsSession()
    {
        var u = await Approved();
        // Redirects are not followed so the test can see where login sends the user.
        var site = new Site(followRedirects: false);
        var r = await site.Login(u.Username, u.Password);

        // A successful user login redirects to the site root and marks the user online.
        Assert.Equal("/", Location(r));
        Assert.True(Online(u.Username));
        Assert.Contains("Welcome, " + u.Username + "!", await site.Get(Location(r)));
        // A later page still shows the username in the navbar but not the welcome text, so the
        // greeting appears only on the first page after sign-in.
        string login = await site.Get("/Account/Login");
        Assert.Contains("<p class=\"navbar-text\">" + u.Username + "</p>", login);
        Assert.DoesNotContain("Welcome", login);
    }

    [Fact]
    public async Task Login_Rules()
    {
        // by email; a stale user_type is corrected from the joining year
        var alumnus = await Approved(Year - 6);
        // Forces the wrong type so the login has something to correct; six years back should be
        // Alumni.
        Site.Scalar("UPDATE Users SET user_type = 'Student' WHERE username = @p0", alumnus.Username);
        var site = new Site(followRedirects: false);
        // Login accepts the email in place of the username.
        Assert.Equal("/", Location(await site.Login(alumnus.Email, alumnus.Password)));
        Assert.Equal("Alumni", Site.Scalar("SELECT user_type FROM Users WHERE username = @p0", alumnus.Username));

        // A separate client, so the failed and refused attempts do not run in the alumnus session.
        var other = new Site(followRedirects: false);
        var wrong = await other.Login(alumnus.Username, "not-the-password");
        // A wrong password renders the login page again instead of redirecting.
        Assert.Null(Location(wrong));
        Assert.Contains("Invalid username/email or password.", await wrong.Content.ReadAsStringAsync());
        Assert.Contains("Email or Username cannot be empty.", await other.Post("/Account/UserLogin", ("LoginInput", ""), ("Password", "x")));

        var pending = await new Site().Register();
        // Correct credentials of an unapproved user are refused, and the user is not marked
        // online.
        var refused = await other.Login(pending.Username, pending.Password);
        Assert.Contains("Your account is pending admin approval. Please wait for approval to login.", await refused.Content.ReadAsStringAsync());
        Assert.False(Online(pending.Username));

        // staff credentials on the user login form reach the staff dashboard
        string staff = Site.Unique("st");
        await new Site().Post("/Account/StaffRegister", ("username", staff), ("email", staff + "@staff.example"),
            ("password", "spw"), ("confirmPassword", "spw"));
        // Staff credentials typed into the user login form redirect to the staff dashboard rather
        // than to the root.
        Assert.Equal("/Staff/Dashboard", Location(await other.Login(staff + "@staff.example", "spw")));
    }

    [Fact]
    public async Task Logout_MarksOfflineAndEndsSession()
    {
        // Each route gets its own fresh user and client, so each must mark the user offline and
        // end the session on its own.
        foreach (string path in new[] { "/Account/Logout", "/Notes/Logout" })
        {
            var u = await Approved();
            var site = new Site(followRedirects: false);
            await site.Login(u.Username, u.Password);
            Assert.True(Online(u.Username));

            // Uses the raw HttpClient to get the redirect itself; both routes send the user to the
            // login page.
            Assert.Equal("/Account/Login", Location(await site.Http.GetAsync(path)));
            Assert.False(Online(u.Username));
            // navbar-text shows only for a signed-in user, so its absence proves the session
            // ended.
            Assert.DoesNotContain("navbar-text", await site.Get("/Account/Login"));
        }
    }

    [Fact]
    public async Task StaffRegister_ThenStaffLogin()
    {
        var site = new Site();
        string staff = Site.Unique("st");
        string html = await site.Post("/Account/StaffRegister", ("username", staff), ("email", staff + "@staff.example"),
            ("password", "spw"), ("confirmPassword", "spw"));
        Assert.Contains("Staff account created successfully. Please login.", html);
        // After success the reply renders the staff login form.
        Assert.Contains("Staff login", html);
        Assert.NotEqual("spw", Site.Scalar("SELECT password FROM Staffs WHERE username = @p0", staff));

        var login = new Site(followRedirects: false);
        // Staff login through its own form fields redirects to the staff dashboard.
        Assert.Equal("/Staff/Dashboard", Location(await login.PostForm("/Account/StaffLogin", ("username", staff), ("password", "spw"))));
    }

    [Fact]
    public async Task StaffRegister_Rules_AndStaffLoginRefusal()
    {
        var site = new Site();
        string staff = Site.Unique("st"), email = staff + "@staff.example";
        // Local helper that posts the four staff registration fields from the shared client.
        Task<string> Reg(string u, string e, string p, string c) =>
            site.Post("/Account/StaffRegister", ("username", u), ("email", e), ("password", p), ("confirmPassword", c));

        Assert.True((await site.PostJson("/Account/IsStaffEmailAvailable", ("email", email))).GetBoolean());
        // An empty password and a mismatched confirmation each return an error, and the count
        // below shows that neither inserted a Staffs row.
        Assert.Contains("All fields are required.", await Reg(staff, email, "", ""));
        Assert.Contains("Passwords do not match.", await Reg(staff, email, "spw", "other"));
        Assert.Equal(0L, Site.Scalar("SELECT COUNT(*) FROM Staffs WHERE username = @p0", staff));

        await Reg(staff, email, "spw", "spw");
        Assert.False((await site.PostJson("/Account/IsStaffEmailAvailable", ("email", email))).GetBoolean());
        // A clash on the username alone or on the email alone is enough to refuse, and the count
        // afterwards confirms the email still has one row.
        Assert.Contains("Username or email already exists.", await Reg(staff, Site.Unique("x") + "@staff.example", "spw", "spw"));
        Assert.Contains("Username or email already exists.", await Reg(Site.Unique("st"), email, "spw", "spw"));
        Assert.Equal(1L, Site.Scalar("SELECT COUNT(*) FROM Staffs WHERE email = @p0", email));

        var r = await new Site(followRedirects: false).PostForm("/Account/StaffLogin", ("username", staff), ("password", "wrong"));
        // A wrong staff password redirects back to the login page with role=Staff; the shared
        // client follows that redirect and shows the error text.
        Assert.Equal("/Account/Login?role=Staff", Location(r));
        Assert.Contains("Invalid staff username or password.", await site.Post("/Account/StaffLogin", ("username", staff), ("password", "wrong")));
    }

    [Fact]
    public async Task ForgotPassword_MailedLinkResetsPassword()
    {
        var u = await Approved();
        var site = new Site();
        Assert.Contains("A reset link has been sent to your email.", await site.Post("/Account/ForgetPassword", ("Email", u.Email)));

        // Pulls the reset link out of the mailed message; \S+ stops at the first whitespace.
        string link = Regex.Match(MailTo(u.Email), @"http://\S+/Account/ResetPassword\?\S+").Value;
        string page = await site.Get(link);
        // The reset page carries the token and email as form fields, which the test posts back.
        string token = Regex.Match(page, "name=\"Token\" value=\"([^\"]+)\"").Groups[1].Value;
        Assert.Contains("name=\"Email\" value=\"" + u.Email + "\"", page);

        Assert.Contains("Password updated successfully.", await site.Post("/Account/ResetPassword",
            ("Email", u.Email), ("Token", token), ("NewPassword", "new-pw"), ("ConfirmPassword", "new-pw")));
        // The new password logs in, while the stored value still differs from the typed text.
        Assert.Equal("/", Location(await new Site(followRedirects: false).Login(u.Username, "new-pw")));
        Assert.NotEqual("new-pw", Site.Scalar("SELECT password FROM Users WHERE username = @p0", u.Username));
    }

    [Fact]
    public async Task ForgotPassword_Rules()
    {
        var site = new Site();
        Assert.Contains("Email not found.", await site.Post("/Account/ForgetPassword", ("Email", Site.Unique("none") + "@campus.example")));

        var u = await Approved();
        object stored = Site.Scalar("SELECT password FROM Users WHERE username = @p0", u.Username);
        await site.Post("/Account/ForgetPassword", ("Email", u.Email));
        // Takes the token straight from the token= query parameter; [\w-]+ covers letters, digits,
        // underscores and dashes.
        string token = Regex.Match(MailTo(u.Email), @"token=([\w-]+)").Groups[1].Value;

        // Mismatched passwords and an unknown token are both refused with their own messages.
        Assert.Contains("Passwords do not match!", await site.Post("/Account/ResetPassword",
            ("Email", u.Email), ("Token", token), ("NewPassword", "a1"), ("ConfirmPassword", "b2")));
        Assert.Contains("Invalid or expired token.", await site.Post("/Account/ResetPassword",
            ("Email", u.Email), ("Token", Guid.NewGuid().ToString()), ("NewPassword", "c3"), ("ConfirmPassword", "c3")));
        // Neither failed attempt changes the stored password or clears the reset token.
        Assert.Equal(stored, Site.Scalar("SELECT password FROM Users WHERE username = @p0", u.Username));
        Assert.Equal(token, Site.Scalar("SELECT ResetToken FROM Users WHERE username = @p0", u.Username));
    }
}
