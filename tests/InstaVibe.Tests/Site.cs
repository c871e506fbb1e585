/*
 * Drives the running site over HTTP as a browser does, and reads or writes its MySQL database
 * directly for rows no page shows. Each Site instance owns an HttpClient with its own cookie jar,
 * so each one is an independent session. SignedInUser chains Register, Approve (through a separate
 * admin session) and Login to give a ready account. Helpers return response bodies as text or
 * parsed JSON, and Scalar runs one parameterised statement on a fresh connection per call.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using MySqlConnector;
using Xunit;

// Tests reach the site started by scripts/start.sh as a browser does; rows that no page shows are read from its database.
public class Site
{
    public const string Url = "http://127.0.0.1:8080";
    public const string AdminUser = "admin", AdminPassword = "admin123";
    /// <summary>
    /// Each instance has its own cookie jar, so a sign-in on one Site is not seen by another.
    /// </summary>
    public readonly HttpClient Http;
    public readonly CookieContainer Cookies = new();

    public Site(bool followRedirects = true)
    {
        // Redirects are followed by default, which final-path checks rely on; pass false to get
        // the redirect response itself.
        Http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = followRedirects })
        { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(120) };
    }

    /// <summary>
    /// Prefix plus the first eight hex digits of a new Guid; for example, Unique("u") gives u
    /// followed by eight hex characters.
    /// </summary>
    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Returns the body whatever the status code, so a failure shows only in the page text.
    /// </summary>
    public async Task<string> Get(string path) => await (await Http.GetAsync(path)).Content.ReadAsStringAsync();

    public async Task<HttpResponseMessage> PostForm(string path, params (string, string)[] fields) =>
        await Http.PostAsync(path, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));

    public async Task<string> Post(string path, params (string, string)[] fields) =>
        await (await PostForm(path, fields)).Content.ReadAsStringAsync();

    public async Task<JsonElement> PostJson(string path, params (string, string)[] fields) =>
        JsonDocument.Parse(await Post(path, fields)).RootElement;

    public async Task<JsonElement> GetJson(string path) => JsonDocument.Parse(await Get(path)).RootElement;

    // The anti-forgery token that the page at path puts in its form.
    public async Task<string> Token(string path) =>
        Regex.Match(await Get(path), "__RequestVerificationToken.*?value=\"([^\"]+)").Groups[1].Value;

    // Registers through Account/Register (pending until approved); returns the username, also used as password stem.
    public async Task<(string Username, string Email, string Password)> Register(int joiningYear = 0, string fullName = null)
    {
        string username = Unique("u");
        // Zero picks last year, which makes a student; the year also starts RegistrationNo.
        int year = joiningYear == 0 ? DateTime.Now.Year - 1 : joiningYear;
        string email = username + "@campus.example";
        await Post("/Account/Register", ("Username", username), ("FullName", fullName ?? "Full " + username), ("Email", email),
            ("Password", "pw-" + username), ("RegistrationNo", year + "-CS-045"), ("Department", "Computer Science"));
        return (username, email, "pw-" + username);
    }

    public static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };

    // Posts the feed's create form (multipart "caption", "UploadedFile"; no file when data is null).
    public async Task<JsonElement> CreatePost(string caption, string fileName, byte[] data)
    {
        var form = new MultipartFormDataContent { { new StringContent(caption), "caption" } };
        // The file part is added only when data is not null, so a post can be sent with a caption
        // alone.
        if (data != null) form.Add(new ByteArrayContent(data), "UploadedFile", fileName);
        var r = await Http.PostAsync("/Home/Create", form);
        return JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;
    }

    // Creates a post through the create form; returns its id, media URL and caption.
    public async Task<(string Id, string Url, string Caption)> NewPost(string ext = ".jpg")
    {
        string caption = Unique("cap");
        // Any extension can be requested, but the content is always the Jpeg bytes.
        var r = await CreatePost(caption, Unique("f") + ext, Jpeg);
        Assert.True(r.GetProperty("success").GetBoolean(), r.ToString());
        string url = r.GetProperty("url").GetString();
        // The id comes from the Posts row whose media_url equals the returned URL.
        return (Scalar("SELECT post_id FROM Posts WHERE media_url = @p0", url).ToString(), url, caption);
    }

    public async Task LoginAdmin() => await Post("/Admin/Index", ("username", AdminUser), ("password", AdminPassword));

    public static async Task Approve(string username)
    {
        var admin = new Site();
        // A separate client signs in as admin so the user's own session stays untouched.
        await admin.LoginAdmin();
        int id = UserId(username);
        var result = await admin.PostJson("/Admin/ApproveUser", ("userId", id.ToString()));
        Assert.True(result.GetProperty("success").GetBoolean());
    }

    public async Task<HttpResponseMessage> Login(string loginInput, string password) =>
        await PostForm("/Account/UserLogin", ("LoginInput", loginInput), ("Password", password));

    // A new approved student (or alumnus), signed in on this client.
    public async Task<(string Username, int Id)> SignedInUser(int joiningYear = 0, string fullName = null)
    {
        var u = await Register(joiningYear, fullName);
        await Approve(u.Username);
        // Login comes after approval because Register leaves the account pending; the login
        // response is not checked here.
        await Login(u.Username, u.Password);
        return (u.Username, UserId(u.Username));
    }

    /// <summary>
    /// Convert.ToInt32 turns a null result, where no user matches, into 0.
    /// </summary>
    public static int UserId(string username) => Convert.ToInt32(Scalar("SELECT user_id FROM Users WHERE username = @p0", username));

    public static object Scalar(string sql, params object[] args)
    {
        using var con = new MySqlConnection("Server=127.0.0.1;Port=3306;Database=instavibe;User ID=instavibe;Password=instavibe;");
        con.Open();
        using var cmd = new MySqlCommand(sql, con);
        // Arguments bind in order to @p0, @p1 and so on, matching the placeholders that callers
        // write.
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
        // Returns the first column of the first row, or null when there are no rows; callers
        // running inserts ignore it.
        return cmd.ExecuteScalar();
    }
}
