/*
 * Exercises the student, public and alumni profile pages end to end through Site clients, each of
 * which is its own signed-in browser session. Each test builds fresh users with SignedInUser and
 * writes follow and friend-request rows straight to the database with Follow and Request. It then
 * reads pages or JSON and matches text in them. The alumni tests take the anti-forgery token from
 * the alumnus's own page through Token and send it back in their posts. PostCV and UploadCV share
 * the multipart CV form, and UploadCV also parses the JSON answer; some tests sign out midway and
 * expect later calls to be refused.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Xunit;

// Own, public and alumni profiles (SelfProfile, PublicProfile, AlumniProfile).
// No page of the site inserts into followers or FriendRequests (there is no follow action),
// so those rows are made directly in the database.
public class ProfileTests
{
    /// <summary>
    /// Joining year six years back. The tests expect such a user to be an alumnus, since their own
    /// profile redirects to /AlumniProfile, while Register's default of one year back gives a
    /// student.
    /// </summary>
    static readonly int AlumnusYear = DateTime.Now.Year - 6;

    /// <summary>
    /// The first argument is the user doing the following; Site.Scalar runs the insert and its
    /// result is ignored.
    /// </summary>
    static void Follow(int follower, int following) =>
        Site.Scalar("INSERT INTO followers (follower_user_id, following_user_id) VALUES (@p0, @p1)", follower, following);

    static void Request(int from, int to, string status) =>
        Site.Scalar("INSERT INTO FriendRequests (from_user_id, to_user_id, status) VALUES (@p0, @p1, @p2)", from, to, status);

    /// <summary>
    /// Regex for the followState element whose whole text, apart from surrounding whitespace, is
    /// text. Only whitespace may sit between the closing &gt; and the text, so State("Following")
    /// does not match "Not following". The text goes into the pattern unescaped, so it must hold no
    /// regex metacharacters.
    /// </summary>
    static string State(string text) => "id=\"followState\">\\s*" + text + "\\s*<";

    /// <summary>
    /// Path the client ends on after following redirects, read from the request of the final
    /// response; a page that does not redirect gives back path itself.
    /// </summary>
    static async Task<string> FinalPath(Site s, string path) =>
        (await s.Http.GetAsync(path)).RequestMessage!.RequestUri!.AbsolutePath;

    // The anti-forgery field of the alumnus's own page, which its forms send.
    static async Task<(string, string)> Token(Site s) =>
        ("__RequestVerificationToken", await s.Token("/AlumniProfile/Index"));

    // Posts the CV upload form (field cvFile; no file when fileName is null; no token when token is null).
    static async Task<HttpResponseMessage> PostCV(Site s, (string, string)? token, string fileName, byte[] bytes)
    {
        var form = new MultipartFormDataContent();
        // The token is a (field name, value) pair; leaving it out lets a test check that the
        // upload is refused without it.
        if (token != null) form.Add(new StringContent(token.Value.Item2), token.Value.Item1);
        // The part carries the caller's fileName, so the server sees the extension chosen by the
        // test; bytes are ignored when fileName is null.
        if (fileName != null)
        {
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(file, "cvFile", fileName);
        }
        return await s.Http.PostAsync("/AlumniProfile/UploadCV", form);
    }

    /// <summary>
    /// Parses the body as JSON, so it is only for answers the site gives in JSON; the no-token case
    /// uses PostCV and checks the status code instead.
    /// </summary>
    static async Task<JsonElement> UploadCV(Site s, (string, string)? token, string fileName, byte[] bytes) =>
        JsonDocument.Parse(await (await PostCV(s, token, fileName, bytes)).Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task StudentSeesOwnProfileWithPostsAndCounts()
    {
        var s = new Site();
        var me = await s.SignedInUser();
        var post = await s.NewPost();
        // The follower signs in on a separate Site so that s keeps its own session; following me
        // gives me one follower and no following.
        var other = await new Site().SignedInUser();
        Follow(other.Id, me.Id);
        string html = await s.Get("/SelfProfile/Index");
        // Register sets the full name to "Full " plus the username and the department to Computer
        // Science unless told otherwise.
        Assert.Contains("Full " + me.Username, html);
        Assert.Contains("Computer Science", html);
        Assert.Contains(post.Caption, html);
        Assert.Contains("src=\"" + post.Url + "\"", html);
        Assert.Contains("1 posts", html);
        Assert.Contains("1 followers", html);
        Assert.Contains("0 following", html);
        // The own page is expected to link to the endpoint that lists incoming friend requests.
        Assert.Contains("/PublicProfile/GetPendingRequests", html);
    }

    [Fact]
    public async Task OwnProfileSendsAlumniToAlumniPageAndAnonymousToLogin()
    {
        // A client with no session cookie is sent to the login page.
        Assert.Equal("/Account/Login", await FinalPath(new Site(), "/SelfProfile/Index"));
        var alum = new Site();
        await alum.SignedInUser(AlumnusYear);
        Assert.Equal("/AlumniProfile", await FinalPath(alum, "/SelfProfile/Index"));
    }

    [Fact]
    public async Task PublicProfileShowsStudentAndFollowState()
    {
        var target = new Site();
        string name = Site.Unique("Target ");
        var t = await target.SignedInUser(fullName: name);
        var post = await target.NewPost();
        var viewer = new Site();
        var v = await viewer.SignedInUser();
        string html = await viewer.Get("/PublicProfile/Index/" + t.Id);
        Assert.Contains(name, html);
        Assert.Contains("Computer Science", html);
        Assert.Contains(post.Caption, html);
        Assert.Contains("1 posts", html);
        // With no rows yet, the viewer is not following the target.
        Assert.Matches(State("Not following"), html);

        // A pending request from viewer to target changes the state. The later follow row leaves
        // that request in place, so Following is expected to take priority over a pending request.
        Request(v.Id, t.Id, "Pending");
        Assert.Matches(State("Friend request sent"), await viewer.Get("/PublicProfile/Index/" + t.Id));
        Follow(v.Id, t.Id);
        html = await viewer.Get("/PublicProfile/Index/" + t.Id);
        Assert.Matches(State("Following"), html);
        Assert.Contains("1 followers", html);
        // Viewing one's own id gives the self state instead of a follow state.
        Assert.Matches(State("This is you"), await viewer.Get("/PublicProfile/Index/" + v.Id));
    }

    [Fact]
    public async Task PublicProfileOfAlumnusRedirectsToAlumniPublicPage()
    {
        // Only the alumnus's id is used; the client it signed in on is dropped.
        var alum = await new Site().SignedInUser(AlumnusYear);
        var viewer = new Site();
        await viewer.SignedInUser();
        Assert.Equal("/AlumniProfile/Public/" + alum.Id, await FinalPath(viewer, "/PublicProfile/Index/" + alum.Id));
        // Even for an alumnus, the public page needs a session.
        Assert.Equal("/Account/Login", await FinalPath(new Site(), "/PublicProfile/Index/" + alum.Id));
    }

    [Fact]
    public async Task FollowListsOfAllThreeControllersListTheRightPeople()
    {
        var s = new Site();
        var me = await s.SignedInUser();
        var fan = await new Site().SignedInUser(fullName: Site.Unique("Fan "));
        var idol = await new Site().SignedInUser(fullName: Site.Unique("Idol "));
        var alum = await new Site().SignedInUser(AlumnusYear);
        // Fan follows me and alum, and me and alum both follow idol. So me and alum each have fan
        // as their only follower and idol as their only following, which lets the same pairs check
        // all six lists.
        Follow(fan.Id, me.Id); Follow(me.Id, idol.Id); Follow(fan.Id, alum.Id); Follow(alum.Id, idol.Id);

        // Checks that a list names yes by @username and links it through PublicProfile, and that
        // no's username is left out altogether.
        void Only(string html, (string Username, int Id) yes, (string Username, int Id) no)
        {
            Assert.Contains("@" + yes.Username, html);
            Assert.Contains("/PublicProfile/Index/" + yes.Id, html);
            Assert.DoesNotContain(no.Username, html);
        }
        Only(await s.Get("/SelfProfile/GetFollowers"), fan, idol);
        Only(await s.Get("/SelfProfile/GetFollowing"), idol, fan);
        Only(await s.Get("/PublicProfile/GetFollowers?userId=" + me.Id), fan, idol);
        Only(await s.Get("/PublicProfile/GetFollowing?userId=" + me.Id), idol, fan);
        // The signed-in student reads the alumnus's lists by userId from its own session.
        Only(await s.Get("/AlumniProfile/GetFollowers?userId=" + alum.Id), fan, idol);
        Only(await s.Get("/AlumniProfile/GetFollowing?userId=" + alum.Id), idol, fan);
    }

    [Fact]
    public async Task PendingRequestsAreThoseSentToMeStillPending()
    {
        var s = new Site();
        var me = await s.SignedInUser();
        var asker = await new Site().SignedInUser();
        var accepted = await new Site().SignedInUser();
        var asked = await new Site().SignedInUser();
        Request(asker.Id, me.Id, "Pending");
        Request(accepted.Id, me.Id, "Accepted");
        Request(me.Id, asked.Id, "Pending");
        var list = (await s.GetJson("/PublicProfile/GetPendingRequests")).EnumerateArray().ToList();
        // Assert.Single fails unless exactly one entry comes back, and returns that entry for the
        // username check.
        Assert.Equal(asker.Username, Assert.Single(list).GetProperty("username").GetString());
    }

    [Fact]
    public async Task AlumnusSavesProfessionalInfoShownOnOwnAndPublicPages()
    {
        var s = new Site();
        var alum = await s.SignedInUser(AlumnusYear);
        string job = Site.Unique("Engineer "), company = Site.Unique("Co ");
        // One token, taken while signed in, is reused for every later post, including the one
        // after logout.
        var token = await Token(s);
        var r = await s.PostJson("/AlumniProfile/UpdateProfessionalInfo", token, ("jobTitle", "First"), ("companyName", company),
            ("achievements", "Prize"), ("graduationYear", "2019"), ("linkedInUrl", "https://linkedin.example/in/x"));
        Assert.True(r.GetProperty("success").GetBoolean());
        Assert.Contains("First", await s.Get("/AlumniProfile/Index"));
        await s.PostJson("/AlumniProfile/UpdateProfessionalInfo", token, ("jobTitle", job), ("companyName", company),
            ("achievements", "Prize"), ("graduationYear", "2019"), ("linkedInUrl", "https://linkedin.example/in/x"));
        // The second save must update the alumnus's row rather than add one, so exactly one
        // alumni_profiles row remains.
        Assert.Equal(1L, Convert.ToInt64(Site.Scalar("SELECT COUNT(*) FROM alumni_profiles WHERE user_id = @p0", alum.Id)));

        string own = await s.Get("/AlumniProfile/Index");
        Assert.Contains(job, own);
        Assert.Contains("name=\"jobTitle\"", own);
        var viewer = new Site();
        await viewer.SignedInUser();
        string pub = await viewer.Get("/AlumniProfile/Public/" + alum.Id);
        foreach (var text in new[] { job, company, "Prize", "2019", "https://linkedin.example/in/x", "Not following" })
            Assert.Contains(text, pub);
        // The public page shows the saved data but not the edit form's jobTitle field.
        Assert.DoesNotContain("name=\"jobTitle\"", pub);
        // A form with no anti-forgery field must get a failing status and leave the saved job
        // title unchanged.
        Assert.False((await s.PostForm("/AlumniProfile/UpdateProfessionalInfo", ("jobTitle", "forged"))).IsSuccessStatusCode);
        Assert.Contains(job, await s.Get("/AlumniProfile/Index"));
        await s.Get("/Account/Logout");
        // The old token is sent again; with no session, the site is expected to answer with JSON
        // whose success is false.
        Assert.False((await s.PostJson("/AlumniProfile/UpdateProfessionalInfo", token, ("jobTitle", "x"))).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task AlumnusUploadsCvThatIsServedBack()
    {
        var s = new Site();
        var alum = await s.SignedInUser(AlumnusYear);
        // A small PDF-shaped body with a unique marker, so the served file can be compared with
        // exactly this upload.
        byte[] pdf = System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n" + Site.Unique("cv") + "\n%%EOF\n");
        // The name has a space and an upper-case extension and is still expected to pass the PDF
        // check.
        var r = await UploadCV(s, await Token(s), "my cv.PDF", pdf);
        Assert.True(r.GetProperty("success").GetBoolean());
        string url = r.GetProperty("cvUrl").GetString()!;
        Assert.StartsWith("/Uploads/CVs/", url);
        Assert.Equal(url, Site.Scalar("SELECT cv_url FROM alumni_profiles WHERE user_id = @p0", alum.Id));
        // A fresh anonymous client fetches the file, so the CV URL is expected to be served
        // without a session.
        Assert.Equal(pdf, await new Site().Http.GetByteArrayAsync(url));
        Assert.Contains("href=\"" + url + "\"", await s.Get("/AlumniProfile/Index"));
    }

    [Fact]
    public async Task UploadCvRefusesNoTokenNonPdfMissingFileAndNoSession()
    {
        var s = new Site();
        var alum = await s.SignedInUser(AlumnusYear);
        // The same bytes go with every attempt, so only the token, the file name and the session
        // differ between them.
        var pdf = new byte[] { 0x25, 0x50, 0x44, 0x46 };
        var token = await Token(s);
        // Without a token the answer is not read as JSON; only a failing status is expected.
        Assert.False((await PostCV(s, null, "cv.pdf", pdf)).IsSuccessStatusCode);
        // The bytes match the other attempts but the name ends in .docx, so this refusal follows
        // the extension.
        Assert.Equal("Only PDF allowed", (await UploadCV(s, token, "cv.docx", pdf)).GetProperty("message").GetString());
        Assert.Equal("No file selected", (await UploadCV(s, token, null, null)).GetProperty("message").GetString());
        await s.Get("/Account/Logout");
        Assert.Equal("Not logged in", (await UploadCV(s, token, "cv.pdf", pdf)).GetProperty("message").GetString());
        // ExecuteScalar yields null only when no row matches, while a NULL column gives DBNull. So
        // after these refused uploads, no alumni_profiles row is expected for the alumnus.
        Assert.Null(Site.Scalar("SELECT cv_url FROM alumni_profiles WHERE user_id = @p0", alum.Id));
    }
}
