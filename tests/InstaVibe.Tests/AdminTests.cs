/*
 * Exercises the super-admin, sub-admin and staff areas by posting forms and JSON calls through
 * Site clients, then checks the database afterwards. Admin signs the super admin in on a new
 * client. NewStaff registers and signs in a fresh staff account whose password is derived from its
 * name. Assign gives that staff tasks and, as the tests show, creates or updates its SubAdmins
 * row, so SubAdminLogin can sign in with the same name and password. Tests then check that each
 * role reaches only its own actions, that deleting a user cascades through its rows and that
 * approval queues empty out.
 */
using System.Text.Json;
using Xunit;

// Admin, sub-admin and staff dashboards.
public class AdminTests
{
    /// <summary>
    /// Each call returns a new client with its own session, signed in as the super admin.
    /// </summary>
    static async Task<Site> Admin() { var s = new Site(); await s.LoginAdmin(); return s; }

    static object Db(string sql, params object[] args) => Site.Scalar(sql, args);

    // A new staff member signed in on its client; password "pw-" + name.
    static async Task<(Site Client, string Name, string Id)> NewStaff()
    {
        var s = new Site();
        string name = Site.Unique("st");
        // Registering and signing in on the same client leaves its cookies carrying the staff
        // session; the "pw-" + name pattern lets SubAdminLogin rebuild the password from the name
        // alone.
        await s.Post("/Account/StaffRegister", ("username", name), ("email", name + "@x.example"), ("password", "pw-" + name), ("confirmPassword", "pw-" + name));
        await s.Post("/Account/StaffLogin", ("username", name), ("password", "pw-" + name));
        // staff_id is looked up by username and returned as text so it can be posted back in form
        // fields.
        return (s, name, Db("SELECT staff_id FROM Staffs WHERE username = @p0", name).ToString());
    }

    /// <summary>
    /// Works for a staff member once Assign has given it a SubAdmins row, since it reuses the staff
    /// password.
    /// </summary>
    static async Task<string> SubAdminLogin(Site s, string name) =>
        await s.Post("/Admin/SubAdminLogin", ("username", name), ("password", "pw-" + name));

    /// <summary>
    /// rolesCsv is a comma-separated task list; a later test expects spaces trimmed, case folded
    /// and duplicates dropped.
    /// </summary>
    static async Task<JsonElement> Assign(Site admin, string staffId, string roles) =>
        await admin.PostJson("/Admin/AssignStaffTasks", ("staffId", staffId), ("rolesCsv", roles));

    /// <summary>
    /// True when any array element has the field equal to value as text; ToString lets string and
    /// number properties be compared alike.
    /// </summary>
    static bool Lists(JsonElement list, string field, string value) => list.EnumerateArray().Any(e => e.GetProperty(field).ToString() == value);

    [Fact]
    public async Task SuperAdminSignsInAndOut_ActionsRefuseOthers()
    {
        var admin = new Site();
        Assert.Contains("Invalid username or password!", await admin.Post("/Admin/Index", ("username", Site.AdminUser), ("password", "wrong")));
        string page = await admin.Post("/Admin/Index", ("username", Site.AdminUser), ("password", Site.AdminPassword));
        // The admin password is stored transformed, not as typed.
        Assert.NotEqual(Site.AdminPassword, Site.Scalar("SELECT password FROM Admins WHERE username = @p0", Site.AdminUser));
        // The super admin's dashboard holds all five panels.
        foreach (var panel in new[] { "subAdmins", "staffs", "users", "pendingUsers", "posts" })
            Assert.Contains("id=\"" + panel + "\"", page);

        // After logout both the logout reply and the dashboard show the admin sign-in form, so the
        // session is gone.
        Assert.Contains("action=\"/Admin\"", await admin.Get("/Admin/Logout"));
        Assert.Contains("action=\"/Admin\"", await admin.Get("/Admin/Dashboard"));
        foreach (var action in new[] { "GetSubAdmins", "GetStaffs", "GetAllUsers", "PendingUsers", "GetAllPosts" })
            Assert.Equal("Unauthorized", (await admin.GetJson("/Admin/" + action)).Msg());
        // One field set serves every action, so each action gets the fields it reads and is
        // refused only for lack of a session.
        var fields = new[] { ("username", "x"), ("email", "x@x.example"), ("password", "p"), ("role", "users"), ("rolesCsv", "users"), ("subAdminId", "0"),
            ("staffId", "0"), ("userId", "0"), ("postId", "0") };
        foreach (var action in new[] { "CreateSubAdmin", "DeleteSubAdmin", "AssignStaffTasks", "DeleteUser", "ApproveUser", "RejectUser", "AcceptPost", "DeletePost" })
            Assert.Equal("Unauthorized", (await admin.PostJson("/Admin/" + action, fields)).Msg());
    }

    [Fact]
    public async Task SubAdminsAreCreatedListedAndRemoved()
    {
        var admin = await Admin();
        string name = Site.Unique("sa");
        // Every call reuses the same name, so the second successful call runs into the duplicate
        // check.
        Task<JsonElement> Create(string role) => admin.PostJson("/Admin/CreateSubAdmin", ("username", name), ("email", name + "@x.example"), ("password", "pw"), ("role", role));
        // A comma list is refused as a role here, while a single task such as posts is accepted.
        Assert.Equal("Invalid role.", (await Create("users,posts")).Msg());
        Assert.True((await Create("posts")).Ok());
        Assert.NotEqual("pw", Db("SELECT password FROM SubAdmins WHERE username = @p0", name));
        // The new sub-admin signs in with its own password, and its page shows the name with the
        // role in brackets.
        Assert.Contains(name + " (posts)", await new Site().Post("/Admin/SubAdminLogin", ("username", name), ("password", "pw")));
        Assert.Equal("Username already exists.", (await Create("users")).Msg());

        // Listed: staff with tasks; removal clears the tasks and the SubAdmins row.
        var staff = await NewStaff();
        await Assign(admin, staff.Id, "users");
        // The listing includes staff with tasks, keyed by staff id as SubAdminId.
        Assert.Contains((await admin.GetJson("/Admin/GetSubAdmins")).EnumerateArray(), s => s.GetProperty("SubAdminId").ToString() == staff.Id && s.GetProperty("Role").GetString() == "users");
        Assert.True((await admin.PostJson("/Admin/DeleteSubAdmin", ("subAdminId", staff.Id))).Ok());
        // Deleting by that id sets assigned_roles to NULL (DBNull) and removes the matching
        // SubAdmins row.
        Assert.Equal(DBNull.Value, Db("SELECT assigned_roles FROM Staffs WHERE staff_id = @p0", staff.Id));
        Assert.Equal(0L, Db("SELECT COUNT(*) FROM SubAdmins WHERE username = @p0", staff.Name));
    }

    [Fact]
    public async Task StaffTasksAreAssigned_AndTheStaffSignsInAsSubAdmin()
    {
        var admin = await Admin();
        var staff = await NewStaff();
        // An unknown task fails the whole list, and a list of only blanks and commas counts as
        // empty.
        Assert.Equal("Invalid task selected.", (await Assign(admin, staff.Id, "users,reports")).Msg());
        Assert.Equal("Select at least one task.", (await Assign(admin, staff.Id, " , ")).Msg());
        Assert.True((await Assign(admin, staff.Id, " users, Posts,users")).Ok());
        Assert.Equal("users,posts", Db("SELECT assigned_roles FROM Staffs WHERE staff_id = @p0", staff.Id));
        Assert.Equal("users,posts", Db("SELECT role FROM SubAdmins WHERE username = @p0", staff.Name));
        // The staff member is notified with the stored tasks joined by comma and space.
        Assert.Equal("New tasks assigned: users, posts", Db("SELECT message FROM StaffNotifications WHERE staff_id = @p0", staff.Id));

        // Assigned again: the same sub-admin row is updated.
        await Assign(admin, staff.Id, "complaints");
        Assert.Equal("complaints", Db("SELECT role FROM SubAdmins WHERE username = @p0", staff.Name));
        Assert.Equal(1L, Db("SELECT COUNT(*) FROM SubAdmins WHERE username = @p0", staff.Name));

        // Sign-in shows the latest role, so the earlier task list is fully replaced.
        Assert.Contains(staff.Name + " (complaints)", await SubAdminLogin(new Site(), staff.Name));
    }

    [Fact]
    public async Task SubAdminSignsIn_AndReachesOnlyItsRoles()
    {
        var staff = await NewStaff();
        await Assign(await Admin(), staff.Id, "users,posts");
        var sub = new Site();
        string page = await SubAdminLogin(sub, staff.Name);
        // Panels for users and posts appear, and the JSON actions for those roles return arrays
        // rather than error objects.
        foreach (var panel in new[] { "users", "pendingUsers", "posts" }) Assert.Contains("id=\"" + panel + "\"", page);
        foreach (var action in new[] { "GetAllUsers", "PendingUsers", "GetAllPosts" })
            Assert.Equal(JsonValueKind.Array, (await sub.GetJson("/Admin/" + action)).ValueKind);
        // Complaints and sub-admin management lie outside users,posts and are refused.
        Assert.Equal("Unauthorized", (await sub.GetJson("/Complaint/GetAll")).Msg());
        Assert.Equal("Unauthorized", (await sub.GetJson("/Admin/GetSubAdmins")).Msg());
        // After the sub-admin logout, the same client loses even the roles it had.
        await sub.Get("/Admin/SubAdminLogout");
        Assert.Equal("Unauthorized", (await sub.GetJson("/Admin/GetAllUsers")).Msg());

        // A blank role (no page makes one) is refused.
        Db("UPDATE SubAdmins SET role = ' ' WHERE username = @p0", staff.Name);
        // Sign-in with a whitespace role fails with the generic credentials message.
        Assert.Contains("Invalid username or password!", await SubAdminLogin(sub, staff.Name));
    }

    [Fact]
    public async Task DeletingAUserRemovesEverythingOfTheirs()
    {
        // Two signed-in users each create a post, so likes and comments run in both directions.
        var a = new Site(); var (aName, aId) = await a.SignedInUser();
        var b = new Site(); var (_, bId) = await b.SignedInUser();
        string aPost = (await a.NewPost()).Id, bPost = (await b.NewPost()).Id;
        await b.Post("/Home/ToggleLike", ("postId", aPost));
        await b.Post("/Home/PostComment", ("postId", aPost), ("text", "nice"));
        await b.Post("/Home/ReportPost", ("postId", aPost), ("reason", "spam"));
        await a.Post("/Home/ToggleLike", ("postId", bPost));
        await a.Post("/Home/PostComment", ("postId", bPost), ("text", "thanks"));
        await a.Post("/Chat/SendMessage", ("senderId", aId.ToString()), ("receiverId", bId.ToString()), ("messageText", "hi"));
        // UploadNote needs the antiforgery token taken from the notes page, sent in the multipart
        // form along with the file and title.
        string token = await a.Token("/Notes/AllNotes");
        await a.Http.PostAsync("/Notes/UploadNote", new MultipartFormDataContent { { new StringContent(token), "__RequestVerificationToken" },
            { new ByteArrayContent("notes"u8.ToArray()), "file", "n.txt" }, { new StringContent("Title"), "title" } });
        // Each entry counts rows tied to user a (@p0) or a's post (@p1). All must be non-zero
        // before the delete, so zero counts afterwards prove removal.
        string[] rows = { "Users WHERE user_id = @p0", "Posts WHERE user_id = @p0", "Likes WHERE post_id = @p1 OR user_id = @p0",
            "Comments WHERE post_id = @p1 OR user_id = @p0", "Messages WHERE sender_id = @p0", "Notifications WHERE receiver_user_id = @p0 OR sender_user_id = @p0",
            "Reports WHERE post_id = @p1", "Notes WHERE UploadedBy = @p0" };
        foreach (var r in rows) Assert.NotEqual(0L, Db("SELECT COUNT(*) FROM " + r, aId, aPost));

        var admin = await Admin();
        Assert.True(Lists(await admin.GetJson("/Admin/GetAllUsers"), "Username", aName));
        Assert.True((await admin.PostJson("/Admin/DeleteUser", ("userId", aId.ToString()))).Ok());
        foreach (var r in rows) Assert.Equal(0L, Db("SELECT COUNT(*) FROM " + r, aId, aPost));
        // b's post survives, though a liked and commented on it.
        Assert.Equal(1L, Db("SELECT COUNT(*) FROM Posts WHERE post_id = @p0", bPost));
    }

    [Fact]
    public async Task PendingUsersAreApprovedOrRejected()
    {
        var site = new Site();
        var ok = await site.Register();
        var no = await site.Register();
        // Returns the page text: a refused login renders its message, while an approved login
        // follows through to a page with the logout link.
        async Task<string> Login() => await (await site.Login(ok.Username, ok.Password)).Content.ReadAsStringAsync();
        Assert.Contains("pending admin approval", await Login());
        var admin = await Admin();
        var pending = await admin.GetJson("/Admin/PendingUsers");
        Assert.True(Lists(pending, "Username", ok.Username) && Lists(pending, "Username", no.Username));

        // Ids are looked up by username; approving lets ok log in, and rejecting deletes no's row
        // entirely.
        await admin.Post("/Admin/ApproveUser", ("userId", Site.UserId(ok.Username).ToString()));
        await admin.Post("/Admin/RejectUser", ("userId", Site.UserId(no.Username).ToString()));
        Assert.Contains("href=\"/Account/Logout\"", await Login());
        Assert.Equal(0L, Db("SELECT COUNT(*) FROM Users WHERE username = @p0", no.Username));
    }

    [Fact]
    public async Task PostsWaitingForApprovalAreAcceptedOrDeleted()
    {
        var user = new Site();
        await user.SignedInUser();
        // The first tuple element is the post id and the third its caption, which is what lists
        // and the feed are searched for.
        var (kept, _, keep) = await user.NewPost();
        var (dropped, _, drop) = await user.NewPost();
        var admin = await Admin();
        // New posts wait in the GetAllPosts queue.
        Assert.True(Lists(await admin.GetJson("/Admin/GetAllPosts"), "Caption", drop));

        await admin.Post("/Admin/AcceptPost", ("postId", kept));
        await admin.Post("/Admin/DeletePost", ("postId", dropped));
        // Deleting keeps the row and sets IsDeleted, which comes back as a boolean.
        Assert.Equal(true, Db("SELECT IsDeleted FROM Posts WHERE post_id = @p0", dropped));
        var queue = await admin.GetJson("/Admin/GetAllPosts");
        // Accepted and deleted posts both leave the queue; only the accepted one reaches the
        // user's feed.
        Assert.False(Lists(queue, "Caption", keep) || Lists(queue, "Caption", drop));
        string feed = await user.Get("/Home/Index");
        Assert.Contains(keep, feed);
        Assert.DoesNotContain(drop, feed);
    }

    [Fact]
    public async Task StaffDashboardShowsTasksAndNotifications()
    {
        var (staff, _, id) = await NewStaff();
        await Assign(await Admin(), id, "posts,complaints");
        string page = await staff.Get("/Staff/Dashboard");
        Assert.Contains("<li>posts</li>", page);
        Assert.Contains("<li>complaints</li>", page);
        // The assignment left exactly one unread notification.
        Assert.Contains("id=\"unread\">1<", page);
        Assert.False((await staff.GetJson("/Staff/GetNotifications")).EnumerateArray().Single().GetProperty("is_read").GetBoolean());

        // Without a staff session MarkAllAsRead answers with status 401 rather than a JSON error.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await new Site(false).PostForm("/Staff/MarkAllAsRead")).StatusCode);
        Assert.True((await staff.PostForm("/Staff/MarkAllAsRead")).IsSuccessStatusCode);
        // Indexing the array directly works because there is exactly one notification.
        Assert.True((await staff.GetJson("/Staff/GetNotifications"))[0].GetProperty("is_read").GetBoolean());
        Assert.Contains("id=\"unread\">0<", await staff.Get("/Staff/Dashboard"));

        // Staff logout shows the staff login form, after which the notification list reports
        // Unauthorized.
        Assert.Contains("action=\"/Account/StaffLogin\"", await staff.Get("/Staff/Logout"));
        Assert.Equal("Unauthorized", (await staff.GetJson("/Staff/GetNotifications")).Msg());
    }
}

/// <summary>
/// Reads the reply shapes of the admin JSON actions: success for the outcome, and error or else
/// message for refusal text.
/// </summary>
static class AdminJson
{
    public static bool Ok(this JsonElement r) => r.GetProperty("success").GetBoolean();
    /// <summary>
    /// Prefers error and falls back to message; GetProperty throws if neither exists.
    /// </summary>
    public static string Msg(this JsonElement r) => (r.TryGetProperty("error", out var e) ? e : r.GetProperty("message")).GetString();
}
