/*
 * Drives the complaint portal end to end over HTTP against the running site, checking JSON replies
 * and, through Site.Scalar, the database rows behind them. Each test builds its actors with the
 * helpers below: Student registers, approves and logs in a user; Admin and SubAdmin log staff in;
 * and every Client connects from a random loopback source address so that one client's daily
 * submit count is not charged to another. Complaints are found afterwards by their Site.Unique
 * message text through IdOf, which gives the id that later calls post as complaintId.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

// Complaint portal and its admin panel (ComplaintController).
public class ComplaintTests
{
    /// <summary>
    /// The server judges attachments by file extension, so these eight PNG signature bytes are
    /// enough as image content. The download check compares the served file against them byte for
    /// byte.
    /// </summary>
    static readonly byte[] Png = { 137, 80, 78, 71, 13, 10, 26, 10 }; // judged by extension only

    // Submit allows 3 a day per connecting address (REMOTE_ADDR; X-Forwarded-For is not read): each client connects from its own 127.x.y.z.
    class Client
    {
        public readonly HttpClient Http;
        /// <summary>
        /// This field is public so that another Client can reuse this session while connecting from
        /// a different address, as the last test does.
        /// </summary>
        public readonly CookieContainer Cookies;
        /// <summary>
        /// Passing an existing container continues that container's signed-in session, while null
        /// starts a fresh anonymous one.
        /// </summary>
        public Client(CookieContainer cookies = null)
        {
            // With a first octet of 127 the address stays in the loopback range, so it can be
            // bound without any network setup. The random remaining octets make clashes between
            // clients unlikely, and the last octet never takes the values 0 or 255.
            var ip = IPAddress.Parse($"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(256)}.{Random.Shared.Next(1, 255)}");
            // ConnectCallback replaces the handler's own socket creation so the socket can be
            // bound before it connects. The chained assignment makes Cookies and the handler share
            // one container.
            Http = new HttpClient(new SocketsHttpHandler { CookieContainer = Cookies = cookies ?? new CookieContainer(), ConnectCallback = async (ctx, ct) =>
            {
                var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Port 0 lets the OS pick the local port, because only the source address matters
                // here.
                s.Bind(new IPEndPoint(ip, 0));
                await s.ConnectAsync(ctx.DnsEndPoint, ct);
                // Passing true makes disposing the stream also close the socket.
                return new NetworkStream(s, true);
            } }) { BaseAddress = new Uri(Site.Url) };
        }

        /// <summary>
        /// With no form pairs this sends a GET; with any pairs it sends a url-encoded POST. Either
        /// way the body is parsed as JSON, so a non-JSON reply throws.
        /// </summary>
        public async Task<JsonElement> Json(string path, params (string K, string V)[] form) => Parse(form.Length == 0
            ? await Http.GetAsync(path) : await Http.PostAsync(path, Form(form)));
        /// <summary>
        /// ToDictionary throws on a repeated key, so each field name may appear only once.
        /// </summary>
        public static FormUrlEncodedContent Form((string K, string V)[] form) => new(form.ToDictionary(f => f.K, f => f.V));
        /// <summary>
        /// complaintId is prepended as the first field, which keeps the form non-empty, so these
        /// calls are always POSTs.
        /// </summary>
        public Task<JsonElement> On(string action, string id, params (string, string)[] form) => Json("/Complaint/" + action, form.Prepend(("complaintId", id)).ToArray());

        /// <summary>
        /// The multipart body carries the category, the message and one Png part per file name, all
        /// under the repeated field "files". The name alone decides which extension the server
        /// sees.
        /// </summary>
        public async Task<JsonElement> Submit(string category, string message, params string[] fileNames)
        {
            var form = new MultipartFormDataContent { { new StringContent(category), "category" }, { new StringContent(message), "message" } };
            foreach (var f in fileNames) form.Add(new ByteArrayContent(Png), "files", f);
            return Parse(await Http.PostAsync("/Complaint/Submit", form));
        }

        static JsonElement Parse(HttpResponseMessage r) => JsonDocument.Parse(r.Content.ReadAsStream()).RootElement;
    }

    /// <summary>
    /// The returned client holds whatever session the login set. The returned page is the HTML the
    /// login answered with, which the sub-admin test searches for the complaints section.
    /// </summary>
    static async Task<(Client C, string Page)> SignIn(string path, params (string, string)[] form)
    {
        var c = new Client();
        return (c, await (await c.Http.PostAsync(path, Client.Form(form))).Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The user is approved before logging in. The returned Id is read from the database by
    /// username, for matching user_id and receiver columns.
    /// </summary>
    static async Task<(Client C, string Username, int Id)> Student()
    {
        var u = await new Site().Register();
        await Site.Approve(u.Username);
        return ((await SignIn("/Account/UserLogin", ("LoginInput", u.Username), ("Password", u.Password))).C, u.Username, Site.UserId(u.Username));
    }

    static async Task<Client> Admin() => (await SignIn("/Admin/Index", ("username", Site.AdminUser), ("password", Site.AdminPassword))).C;

    /// <summary>
    /// The main admin creates a sub-admin with the given role, and the test then logs in as that
    /// sub-admin. Only the role differs between the "complaints" and "posts" accounts used below.
    /// </summary>
    static async Task<(Client C, string Page)> SubAdmin(Client admin, string role)
    {
        string name = Site.Unique("sa");
        await admin.Json("/Admin/CreateSubAdmin", ("username", name), ("email", "x@staff.example"), ("password", "pw"), ("role", role));
        return await SignIn("/Admin/SubAdminLogin", ("username", name), ("password", "pw"));
    }

    static object Row(string sql, object arg) => Site.Scalar(sql, arg);
    const string Files = "SELECT file_url FROM ComplaintAttachments WHERE complaint_id = @p0";
    const string Status = "SELECT status FROM Complaints WHERE complaint_id = @p0";
    /// <summary>
    /// Gives "userId studentName", with '-' when user_id is NULL. An anonymous complaint with an
    /// empty name therefore yields "- ".
    /// </summary>
    const string Who = "SELECT CONCAT(IFNULL(user_id, '-'), ' ', student_name) FROM Complaints WHERE message = @p0";
    static int IdOf(string message) => Convert.ToInt32(Row("SELECT complaint_id FROM Complaints WHERE message = @p0", message));
    static bool Ok(JsonElement r) => r.GetProperty("success").GetBoolean();
    static string Msg(JsonElement r) => r.GetProperty("message").GetString();
    static string Get(JsonElement e, string name) => e.GetProperty(name).ToString();
    /// <summary>
    /// Single throws unless exactly one entry has this id, so calling it alone works as a presence
    /// check.
    /// </summary>
    static JsonElement Find(JsonElement list, int id) => list.EnumerateArray().Single(e => e.GetProperty("complaintId").GetInt32() == id);
    /// <summary>
    /// Takes the user's most recent notification, the one with the highest notification_id.
    /// </summary>
    static object Notice(int userId) => Row("SELECT message FROM Notifications WHERE receiver_user_id = @p0 ORDER BY notification_id DESC LIMIT 1", userId);

    [Fact]
    public async Task StudentAndAnonymousSubmitWithImage_NonMediaFilesDropped()
    {
        var st = await Student();
        string page = await st.C.Http.GetStringAsync("/Complaint/Index");
        // Signed-in students get the form fields plus the updates counter; the anonymous check
        // below expects the counter to be absent.
        foreach (var f in new[] { "name=\"category", "name=\"message", "name=\"studentName", "name=\"personalized", "name=\"files", "id=\"updatesCount" }) Assert.Contains(f, page);

        string text = Site.Unique("Fan ");
        // Of the three files only the .png is kept: the .txt and .svg are dropped, yet the submit
        // still reports success.
        Assert.True(Ok(await st.C.Submit("Hostel", text, "fan.png", "notes.txt", "logo.svg")));
        // A student's complaint stores the user id and the full name, which Site registration
        // makes "Full " + username.
        Assert.Equal($"{st.Id} Full {st.Username}", Row(Who, text));
        // Replacing the column list turns the attachment query into one string "count mime url",
        // for example "1 image/png /Uploads/Complaints/<32 hex chars>.png". Split(' ')[2] then
        // takes the URL, which is fetched without any session.
        string files = (string)Row(Files.Replace("file_url", "CONCAT(COUNT(*), ' ', MAX(mime_type), ' ', MAX(file_url))"), IdOf(text));
        Assert.Matches("^1 image/png /Uploads/Complaints/[0-9a-f]{32}\\.png$", files);
        Assert.Equal(Png, await new Site().Http.GetByteArrayAsync(files.Split(' ')[2]));

        var anonymous = new Client();
        Assert.DoesNotContain("id=\"updatesCount\"", await anonymous.Http.GetStringAsync("/Complaint/Index"));
        string anon = Site.Unique("Dark ");
        Assert.True(Ok(await anonymous.Submit("Other", anon)));
        Assert.Equal("- ", Row(Who, anon));
    }

    [Fact]
    public async Task SubmitRefusesMissingFieldsTooLongAndAFourthFromOneAddressInADay()
    {
        var c = new Client();
        foreach (var (category, message) in new[] { ("", "no category"), ("Hostel", "  ") })
            Assert.Equal("Category aur complaint dono required hain.", Msg(await c.Submit(category, message)));
        // A message of 1001 characters is refused with the length message.
        Assert.Equal("Complaint 1000 characters se zyada nahi ho sakti.", Msg(await c.Submit("Hostel", new string('a', 1001))));
        string stem = Site.Unique("limit ");
        // The stem is padded with 'b' to exactly 1000 characters, and that length is accepted as
        // the first of the day.
        Assert.True(Ok(await c.Submit("Hostel", stem + new string('b', 1000 - stem.Length))));
        // The loop runs over the characters '2' and '3', giving the second and third submits from
        // the same address.
        foreach (var n in "23") Assert.True(Ok(await c.Submit("Hostel", stem + n)));
        // The fourth submit from this address gets the daily-limit message.
        Assert.Equal("Aap 24 ghante mein sirf 3 complaints submit kar sakte hain.", Msg(await c.Submit("Hostel", stem + "4")));
        // The prefix match counts the padded message and the "2" and "3" messages, so exactly the
        // three accepted submits were stored.
        Assert.Equal(3L, Row("SELECT COUNT(*) FROM Complaints WHERE message LIKE CONCAT(@p0, '%')", stem));
    }

    [Fact]
    public async Task AdminListShowsNameStatusFilesAndTime_OnlyForComplaintAdmins()
    {
        var st = await Student();
        string text = Site.Unique("Bus "), anon = Site.Unique("Anonymous ");
        await st.C.Submit("Transport", text, "a.png", "b.png");
        await new Client().Submit("Other", anon);

        var admin = await Admin();
        Assert.Contains("id=\"complaints\"", await admin.Http.GetStringAsync("/Admin/Dashboard"));
        var list = await admin.Json("/Complaint/GetAll");
        var c = Find(list, IdOf(text));
        // Two .png files give an attachmentCount of "2", and a new complaint starts as
        // "Submitted".
        Assert.Equal(new[] { "Transport", text, "Full " + st.Username, "Submitted", "2" },
            new[] { "category", "message", "studentName", "status", "attachmentCount" }.Select(n => Get(c, n)));
        // Two-digit day, three-letter month and four-digit year, then 12-hour time with AM or PM.
        Assert.Matches(@"^\d\d \w{3} \d{4}, \d\d:\d\d [AP]M$", Get(c, "submittedAt"));
        Assert.Equal("", Get(Find(list, IdOf(anon)), "studentName"));

        // A sub-admin with the "complaints" role gets the complaints section on login and can list
        // complaints. A "posts" sub-admin and a student both get "Unauthorized".
        var complaintsAdmin = await SubAdmin(admin, "complaints");
        Assert.Contains("id=\"complaints\"", complaintsAdmin.Page);
        Find(await complaintsAdmin.C.Json("/Complaint/GetAll"), IdOf(text));
        var postsAdmin = await SubAdmin(admin, "posts");
        Assert.DoesNotContain("id=\"complaints\"", postsAdmin.Page);
        Assert.Equal("Unauthorized", Msg(await postsAdmin.C.Json("/Complaint/GetAll")));
        Assert.Equal("Unauthorized", Msg(await st.C.Json("/Complaint/GetAll")));
    }

    [Fact]
    public async Task AdminSetsStatusMessagesReadsThreadAndDeletes_StudentNotified()
    {
        var st = await Student();
        string text = Site.Unique("Lab ");
        await st.C.Submit("Academic", text, "a.png");
        string id = IdOf(text).ToString();
        var admin = await Admin();

        Assert.True(Ok(await admin.On("UpdateStatus", id, ("status", "In Progress"))));
        Assert.Equal("In Progress", Row(Status, id));
        Assert.Equal($"Admin updated your complaint #{id} status to: In Progress", Notice(st.Id));
        // After "Closed" is posted, the stored status reads "Submitted", neither the posted value
        // nor the earlier "In Progress".
        await admin.On("UpdateStatus", id, ("status", "Closed"));
        Assert.Equal("Submitted", Row(Status, id));

        Assert.Equal("Message required.", Msg(await admin.On("AdminMessage", id, ("message", " "))));
        Assert.True(Ok(await admin.On("AdminMessage", id, ("message", "Which room?"))));
        Assert.Equal($"Admin asked about your complaint #{id}: Which room?", Notice(st.Id));
        await st.C.On("Reply", id, ("message", "Lab 3"));
        // The thread comes back oldest first, with each entry labelled Admin or Student.
        Assert.Equal(new[] { "Admin: Which room?", "Student: Lab 3" }, (await admin.Json("/Complaint/GetThread?complaintId=" + id)).EnumerateArray().Select(m => Get(m, "sender") + ": " + Get(m, "message")));

        Assert.True(Ok(await admin.On("Delete", id)));
        // Delete removes the complaint together with its messages and attachment rows.
        foreach (var table in new[] { "Complaints", "ComplaintMessages", "ComplaintAttachments" })
            Assert.Equal(0L, Row($"SELECT COUNT(*) FROM {table} WHERE complaint_id = @p0", id));
        Assert.Equal($"Admin deleted your complaint #{id}.", Notice(st.Id));
    }

    [Fact]
    public async Task StudentSeesUnreadUpdatesRepliesAcknowledgesAndOwnAttachments()
    {
        var (st, other, admin) = (await Student(), await Student(), await Admin());
        string text = Site.Unique("Wifi ");
        await st.C.Submit("Hostel", text, "a.png");
        string id = IdOf(text).ToString();
        // Local helpers bind this test's student and complaint id.
        async Task<int> Unread() => (await st.C.Json("/Complaint/GetMyUpdatesCount")).GetInt32();
        Task<JsonElement> ToAdmin(string m) => admin.On("AdminMessage", id, ("message", m));

        await admin.On("UpdateStatus", id, ("status", "In Progress"));
        await ToAdmin("Checking");
        await ToAdmin("Fixed");
        // A status change followed by two admin messages leaves an unread count of 2.
        Assert.Equal(2, await Unread());
        // Reading GetMyUpdates marks the updates as read, so the count drops to 0.
        // lastAdminMessage holds the newest message, "Fixed".
        var mine = (await st.C.Json("/Complaint/GetMyUpdates")).EnumerateArray().Single();
        Assert.Equal(new[] { id, text, "In Progress", "Fixed" }, new[] { "complaintId", "message", "status", "lastAdminMessage" }.Select(n => Get(mine, n)));
        Assert.Equal(0, await Unread());

        Assert.True(Ok(await st.C.On("Reply", id, ("message", "Thanks"))));
        Assert.Equal("Message required.", Msg(await st.C.On("Reply", id, ("message", " "))));
        // Replying and acknowledging are limited to the complaint's own student; another signed-in
        // student gets "Unauthorized".
        Assert.Equal("Unauthorized", Msg(await other.C.On("Reply", id, ("message", "Me too"))));
        Assert.Equal("Unauthorized", Msg(await other.C.On("Acknowledge", id)));
        await ToAdmin("Done?");
        // The new admin message makes the count non-zero again. Acknowledge clears it and adds the
        // acknowledgement text to the admin's thread.
        Assert.True(Ok(await st.C.On("Acknowledge", id)));
        Assert.Equal(0, await Unread());
        Assert.Contains("Acknowledged. I have reviewed your update.", await admin.Http.GetStringAsync("/Complaint/GetThread?complaintId=" + id));

        string files = "/Complaint/GetAttachments?complaintId=" + id;
        // The owner sees the stored file_url and an admin sees the mime type. Another student, and
        // a session that is not signed in, get "Unauthorized".
        Assert.Equal(Row(Files, id), Get((await st.C.Json(files))[0], "url"));
        Assert.Equal("image/png", Get((await admin.Json(files))[0], "mimeType"));
        Assert.Equal("Unauthorized", Msg(await other.C.Json(files)));
        Assert.Equal("Unauthorized", Msg(await new Site().GetJson(files)));

        for (int i = 0; i < 20; i++) // newest 20 only; new addresses, same session
            await new Client(st.C.Cookies).Submit("Other", text + i);
        // Twenty newer complaints push the first one out, because GetMyUpdates returns only the
        // newest 20.
        var list = (await st.C.Json("/Complaint/GetMyUpdates")).EnumerateArray().Select(e => Get(e, "complaintId"));
        Assert.Equal(20, list.Count());
        Assert.DoesNotContain(id, list);
    }
}
