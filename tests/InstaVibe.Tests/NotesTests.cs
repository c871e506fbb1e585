/*
 * Checks the notes pages and the UploadNote form end to end. Upload fetches a fresh anti-forgery
 * token from AllNotes and posts a multipart form with that token. Search queries SearchNotes from
 * a new session that is not signed in and returns the titles sorted ordinally, so the order of the
 * reply does not matter. The tests inspect the HTML the upload answers with, the search JSON, the
 * Notes table and, for the blocked file, the upload folder on disk. Unique titles keep each test's
 * notes apart.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// Notes/AllNotes, SmartNotes, SearchNotes and UploadNote through the started site; uploads are scanned by the antivirus stand-in.
public class NotesTests
{
    /// <summary>
    /// A small ASCII body beginning with the PDF signature, compared byte for byte after download.
    /// </summary>
    static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4 notes test\n");

    // Posts the AllNotes page's upload form (with its anti-forgery token); a null name sends no file.
    static async Task<HttpResponseMessage> Upload(Site site, string fileName, byte[] bytes, string title,
        string courseCode = "CS-101", string subject = "Physics", string semester = "1st Semester")
    {
        // The token is fetched by the same Site that posts, because the anti-forgery token is
        // paired with that session's cookie.
        string token = await site.Token("/Notes/AllNotes");
        var form = new MultipartFormDataContent
        {
            { new StringContent(token), "__RequestVerificationToken" }, { new StringContent(title), "title" },
            { new StringContent(courseCode), "courseCode" }, { new StringContent(subject), "subject" }, { new StringContent(semester), "semester" }
        };
        if (fileName != null) form.Add(new ByteArrayContent(bytes), "file", fileName);
        return await site.Http.PostAsync("/Notes/UploadNote", form);
    }

    /// <summary>
    /// A new Site is used, so search works without signing in.
    /// </summary>
    static async Task<string[]> Search(string query) =>
        (await new Site().GetJson("/Notes/SearchNotes?" + query)).EnumerateArray().Select(n => n.GetProperty("Title").GetString()).OrderBy(t => t, StringComparer.Ordinal).ToArray();

    [Fact]
    public async Task BothListsShowEveryNoteNewestFirst()
    {
        var site = new Site();
        await site.SignedInUser();
        string older = Site.Unique("old"), newer = Site.Unique("new");
        await Upload(site, "a.pdf", Pdf, older);
        await Upload(site, "b.pdf", Pdf, newer);
        foreach (var page in new[] { "/Notes/AllNotes", "/Notes/SmartNotes" })
        {
            string html = await site.Get(page);
            // The >= 0 check stops a missing newer title (IndexOf -1) from passing the order
            // comparison.
            Assert.True(html.IndexOf(newer) >= 0 && html.IndexOf(newer) < html.IndexOf(older), page);
        }
    }

    [Fact]
    public async Task CleanUploadIsStoredUnderNewNameListedAndDownloadable()
    {
        var site = new Site();
        var (name, id) = await site.SignedInUser();
        string page = await site.Get("/Notes/AllNotes");
        foreach (var field in new[] { "action=\"/Notes/UploadNote\"", "name=\"file\"", "name=\"title\"", "name=\"courseCode\"", "name=\"subject\"", "name=\"semester\"" })
            Assert.Contains(field, page);

        string title = Site.Unique("clean");
        // The upper-case ".PDF" and a name with a space are accepted. The stored file gets a
        // 32-hex-character name with a lower-case ".pdf", as checked below.
        var response = await Upload(site, "My Lecture.PDF", Pdf, title, "MTH-" + title, "Mathematics", "3rd Semester");
        string html = await response.Content.ReadAsStringAsync();
        Assert.Contains("File uploaded successfully!", html);
        // The listing row shows title, course code, subject and semester in that order.
        Assert.Contains($"<td>{title}</td><td>MTH-{title}</td><td>Mathematics</td><td>3rd Semester</td>", html);

        var note = (await new Site().GetJson("/Notes/SearchNotes?keyword=" + title))[0];
        string url = note.GetProperty("FilePath").GetString();
        Assert.Matches("^/UploadedNotes/[0-9a-f]{32}\\.pdf$", url);
        Assert.Contains($"href=\"{url}\"", html);
        Assert.Equal(Pdf, await new Site().Http.GetByteArrayAsync(url));

        // the search rows' uploader link, built by the page script, opens the uploader's profile
        string profile = Regex.Match(html, @"attr\('href', '([^']+)' \+ n\.UploadedBy\)").Groups[1].Value + id;
        Assert.Contains($"href=\"{profile}\"", html);
        Assert.Contains("Full " + name, await site.Get(profile));
    }

    [Fact]
    public async Task FileWithEicarTestStringIsBlockedAndNotStored()
    {
        var site = new Site();
        await site.SignedInUser();
        // Counting files before and after shows that the blocked upload wrote nothing to the
        // folder.
        string folder = "/work/main/src/UploadedNotes";
        int filesBefore = Directory.Exists(folder) ? Directory.GetFiles(folder).Length : 0;
        string title = Site.Unique("virus");
        // Joined at run time (a constant "+" would be folded into one literal in the test dll).
        byte[] eicar = Encoding.ASCII.GetBytes(string.Join("", "X5O!P%@AP[4\\PZX54(P^)7CC)7}$", "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*"));

        string html = await (await Upload(site, "eicar.txt", eicar, title)).Content.ReadAsStringAsync();

        // The block message appears and no row is listed or stored under the title.
        Assert.Contains("Upload blocked: the file appears to contain a virus.", html);
        Assert.DoesNotContain(title, html);
        Assert.Equal(0L, Convert.ToInt64(Site.Scalar("SELECT COUNT(*) FROM Notes WHERE Title = @p0", title)));
        Assert.Equal(filesBefore, Directory.Exists(folder) ? Directory.GetFiles(folder).Length : 0);
    }

    [Fact]
    public async Task UploadRefusesDisallowedTypeMissingFileAndAnonymousUser()
    {
        var site = new Site();
        await site.SignedInUser();
        string title = Site.Unique("refused");
        // A .exe name is refused even with PDF bytes, and a form without a file asks for one.
        Assert.Contains("File type not allowed.", await (await Upload(site, "tool.exe", Pdf, title)).Content.ReadAsStringAsync());
        Assert.Contains("Please select a file.", await (await Upload(site, null, null, title)).Content.ReadAsStringAsync());

        // Redirects are not followed, so the 302 and its Location can be checked.
        var visitor = new Site(followRedirects: false);
        var anonymous = await Upload(visitor, "a.pdf", Pdf, title);
        Assert.Equal(HttpStatusCode.Redirect, anonymous.StatusCode);
        Assert.Equal("/Account/Login", anonymous.Headers.Location.OriginalString);
        // The login message shows on the next Login page and does not show again on AllNotes. No
        // note was stored for any of the three refusals.
        Assert.Contains("You must be logged in to upload notes.", await visitor.Get("/Account/Login"));
        Assert.DoesNotContain("You must be logged in", await visitor.Get("/Notes/AllNotes"));
        Assert.Equal(0L, Convert.ToInt64(Site.Scalar("SELECT COUNT(*) FROM Notes WHERE Title = @p0", title)));
    }

    [Fact]
    public async Task SearchNotesFiltersByKeywordSubjectSemesterAndCombined()
    {
        var site = new Site();
        await site.SignedInUser();
        // Each value ends with its own marker: the title of "one" with "t", the subject shared by
        // one and two with "s", the semester shared by two and three with "m", and three's course
        // code with "x". Each keyword therefore hits exactly one field.
        string tag = Site.Unique("q"), one = "1" + tag + "t", two = "2" + tag, three = "3" + tag;
        string subject = tag + "s", semester = tag + "m";
        await Upload(site, "1.pdf", Pdf, one, "CS-1", subject, "1st Semester");
        await Upload(site, "2.pdf", Pdf, two, "CS-2", subject, semester);
        await Upload(site, "3.pdf", Pdf, three, tag + "x", "Physics", semester);

        Assert.Equal(new[] { one }, await Search($"keyword={tag}t"));                       // title
        Assert.Equal(new[] { one, two }, await Search($"keyword={tag}s"));                  // subject
        Assert.Equal(new[] { two, three }, await Search($"keyword={tag}m"));                // semester
        Assert.Equal(new[] { three }, await Search($"keyword={tag}x"));                     // course code
        Assert.Equal(new[] { one, two }, await Search($"subject={subject}"));
        Assert.Equal(new[] { two, three }, await Search($"semester={semester}"));
        // All three filters together leave only "two", the note that has both the subject and the
        // semester.
        Assert.Equal(new[] { two }, await Search($"keyword={tag}&subject={subject}&semester={semester}"));
        // subject=All and an empty semester apply no filter, so the bare tag matches all three
        // notes.
        Assert.Equal(new[] { one, two, three }, await Search($"keyword={tag}&subject=All&semester="));
    }
}
