/*
 * Checks the chat feature from two sides: HTTP actions on the /Chat routes through Site clients,
 * and live pushes through the SignalR ChatHub through Peer connections. NewUser signs in a fresh
 * user whose full name starts with "Chat ". Messages, Texts and Send wrap the JSON calls whose
 * results the tests compare with rows read through Site.Scalar. Peer attaches to a user's cookies
 * so the hub sees that session, and records each pushed event as one line of text. Wait polls
 * those lines until the expected text arrives, or fails the test when the time runs out.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNet.SignalR.Client;
using Xunit;

public class ChatTests
{
    /// <summary>
    /// The "Chat " prefix plus Unique gives a searchable, distinct full name; the id comes back
    /// from SignedInUser.
    /// </summary>
    internal static async Task<(Site Site, int Id, string Name)> NewUser()
    {
        var site = new Site();
        string name = Site.Unique("Chat ");
        return (site, (await site.SignedInUser(fullName: name)).Id, name);
    }

    /// <summary>
    /// Returns the conversation between a and b as an array; a later test shows the same order with
    /// the ids swapped.
    /// </summary>
    internal static async Task<JsonElement[]> Messages(Site site, int a, int b) =>
        (await site.GetJson($"/Chat/GetMessages?senderId={a}&receiverId={b}")).EnumerateArray().ToArray();

    /// <summary>
    /// Projects one property of each message to text, so numeric ids compare as strings.
    /// </summary>
    internal static string[] Texts(JsonElement[] list, string name = "Text") => list.Select(m => m.GetProperty(name).ToString()).ToArray();

    /// <summary>
    /// Posts from the given client with the given sender id, which lets a test pair one user's
    /// session with another user's id.
    /// </summary>
    static Task<JsonElement> Send((Site Site, int Id, string Name) from, int to, string text) =>
        from.Site.PostJson("/Chat/SendMessage", ("senderId", from.Id + ""), ("receiverId", to + ""), ("messageText", text));

    static int Online(int id) => Convert.ToInt32(Site.Scalar("SELECT is_online FROM Users WHERE user_id = @p0", id));

    [Fact]
    public async Task ChatPageListsUsersWithMarksAndShowsConversation()
    {
        var (a, b) = (await NewUser(), await NewUser());
        await Send(a, b.Id, "hello page");
        // Captures the inner markup of the list link tagged data-user=id; (?s) lets '.' span line
        // breaks.
        string Entry(string page, int id) => Regex.Match(page, $"(?s)data-user=\"{id}\"[^>]*>(.*?)</a>").Groups[1].Value;

        string page = await b.Site.Get("/Chat/Message");
        // Groups every id attribute on the page and expects no group with more than one match.
        Assert.Empty(Regex.Matches(page, "id=\"([^\"]+)\"").GroupBy(m => m.Groups[1].Value).Where(g => g.Count() > 1).Select(g => g.Key)); // the search list's id too
        string aOnB = Entry(page, a.Id);
        Assert.Contains(a.Name, aOnB);
        Assert.DoesNotContain("hidden", aOnB); // signed in (online) and unread
        // Opening the conversation by userId renders the message text in a span.
        Assert.Contains("<span>hello page</span>", await b.Site.Get("/Chat/Message?userId=" + a.Id));
        await b.Site.Get("/Account/Logout");
        // b is now offline and has sent a nothing, so b's entry on a's page carries two hidden
        // markers.
        Assert.Equal(2, Regex.Matches(Entry(await a.Site.Get("/Chat/Message"), b.Id), "hidden").Count);

        // Without a session the chat page redirects to login.
        Assert.Contains("/Account/Login", (await new Site(false).Http.GetAsync("/Chat/Message")).Headers.Location.ToString());
    }

    [Fact]
    public async Task AjaxActionsReadMessagesUnreadOnlineSearchAndDeleteOld()
    {
        var (a, b) = (await NewUser(), await NewUser());
        await Send(a, b.Id, "first");
        await Send(b, a.Id, "second");
        // Either id order returns the same conversation, oldest first, and SenderId tracks who
        // wrote each message.
        foreach (var (x, y) in new[] { (a.Id, b.Id), (b.Id, a.Id) })
        {
            var list = await Messages(a.Site, x, y);
            Assert.Equal(new[] { "first", "second" }, Texts(list));
            Assert.Equal(new[] { a.Id + "", b.Id + "" }, Texts(list, "SenderId"));
        }
        var unread = await b.Site.GetJson("/Chat/GetUnreadStatuses?currentUserId=" + b.Id);
        // Only a's message is unread for b; comparing raw JSON pins the property names and their
        // order exactly.
        Assert.Equal($"[{{\"SenderId\":{a.Id},\"UnreadCount\":1}}]", unread.GetRawText());

        // Picks b's entry from a's online-status list; JsonElement.ToString prints a JSON boolean
        // as True or False.
        async Task<string> Status(int id) => string.Join(",", (await a.Site.GetJson("/Chat/GetOnlineStatuses?currentUserId=" + a.Id))
            .EnumerateArray().Where(s => s.GetProperty("UserId").GetInt32() == id).Select(s => s.GetProperty("IsOnline").ToString()));
        Assert.Equal("True", await Status(b.Id));
        await b.Site.Get("/Account/Logout");
        Assert.Equal("False", await Status(b.Id));

        // b.Name[5..] drops the "Chat " prefix, so the term matches only b's unique part.
        var found = await a.Site.GetJson("/Chat/SearchUsers?term=" + Uri.EscapeDataString(b.Name[5..]));
        Assert.Equal(new[] { b.Id + "" }, Texts(found.EnumerateArray().ToArray(), "UserId"));

        // Backdates a's messages past a day so DeleteOldMessages removes them, while b's reply
        // keeps its current time and survives.
        Site.Scalar("UPDATE Messages SET sent_at = NOW() - INTERVAL 25 HOUR WHERE sender_id = @p0", a.Id);
        Assert.True((await a.Site.PostJson("/Chat/DeleteOldMessages")).GetProperty("deletedCount").GetInt32() >= 1);
        Assert.Equal(new[] { "second" }, Texts(await Messages(a.Site, a.Id, b.Id)));
    }

    [Fact]
    public async Task ChatActionsRefuseIdsOfOtherUsers()
    {
        var (a, b, c) = (await NewUser(), await NewUser(), await NewUser());
        await Send(a, b.Id, "private");
        // Backdated so an anonymous DeleteOldMessages would find this message to remove; the last
        // line shows it stays.
        Site.Scalar("UPDATE Messages SET sent_at = NOW() - INTERVAL 25 HOUR WHERE sender_id = @p0", a.Id);
        // c's session is paired with a's or b's ids, and every action refuses with Not
        // authenticated, including the media upload and the anonymous delete.
        Assert.Equal("Not authenticated.", (await c.Site.GetJson($"/Chat/GetMessages?senderId={a.Id}&receiverId={b.Id}")).Msg());
        Assert.Equal("Not authenticated.", (await c.Site.GetJson("/Chat/GetUnreadStatuses?currentUserId=" + b.Id)).Msg());
        Assert.Equal("Not authenticated.", (await Send((c.Site, a.Id, a.Name), b.Id, "forged")).Msg());
        Assert.Equal("Not authenticated.", await SendMedia(c.Site, a.Id, b.Id, "photo.png", Site.Jpeg));
        Assert.Equal("Not authenticated.", (await new Site().PostJson("/Chat/DeleteOldMessages")).Msg());
        Assert.Equal(new[] { "private" }, Texts(await Messages(b.Site, b.Id, a.Id)));
    }

    [Fact]
    public async Task HubDeliversLiveStoresMarksReadAndTracksPresence()
    {
        var (a, b) = (await NewUser(), await NewUser());
        // Marks a offline first, so the status change caused by connecting can be observed.
        Site.Scalar("UPDATE Users SET is_online = 0 WHERE user_id = @p0", a.Id);
        // b connects first so its Peer is already listening when a's connection announces
        // presence.
        using var pb = await Peer.Connect(b);
        var pa = await Peer.Connect(a);
        await pb.Wait($"userStatusChanged {a.Id} true");
        Assert.Equal(1, Online(a.Id));

        string text = Site.Unique("live ");
        // b receives receiveMessage carrying the stored row fields, and a receives its own message
        // too.
        await pa.Hub.Invoke("SendMessage", a.Id, b.Id, text);
        await pb.Wait($"receiveMessage {{\"sender_id\":{a.Id},\"receiver_id\":{b.Id},\"message_text\":\"{text}\"");
        await pa.Wait(text);
        // Sending through the hub stores exactly one message, with a as sender.
        Assert.Equal(new[] { a.Id + "" }, Texts(await Messages(a.Site, a.Id, b.Id), "SenderId"));

        // b marks a's messages as read; a is told with b's id, and b's unread list becomes empty.
        await pb.Hub.Invoke("MarkMessagesAsRead", a.Id, b.Id);
        await pa.Wait($"messagesMarkedAsRead {b.Id}");
        Assert.Equal("[]", (await b.Site.GetJson("/Chat/GetUnreadStatuses?currentUserId=" + b.Id)).ToString());

        // JoinChat announces a as online again, so b sees a second identical status event.
        await pa.Hub.Invoke("JoinChat", a.Id);
        await pb.Wait($"userStatusChanged {a.Id} true", 2);
        // Disposing a's connection marks a offline, and b is told.
        pa.Dispose();
        await pb.Wait($"userStatusChanged {a.Id} false");
        Assert.Equal(0, Online(a.Id));
    }

    [Fact]
    public async Task HubActsOnlyAsTheSignedInUserAndReachesEachOfTheirTabs()
    {
        var (a, b, c) = (await NewUser(), await NewUser(), await NewUser());
        // Logging b out leaves b with no session of its own.
        await b.Site.Get("/Account/Logout");
        using var pa = await Peer.Connect(a);
        // A peer on a's cookies claiming b's id is refused: b is not marked online and no message
        // is stored.
        using var forged = await Peer.Connect((a.Site, b.Id, b.Name));
        await forged.Hub.Invoke("JoinChat", b.Id);
        await forged.Hub.Invoke("SendMessage", b.Id, a.Id, "as b");
        await forged.Wait("messageError \"Not authenticated.\"");
        Assert.Equal(0, Online(b.Id));
        Assert.Empty(await Messages(a.Site, a.Id, b.Id));

        // c opens two connections and closes the newer one; the message still reaches the older
        // tab and c stays online.
        using var older = await Peer.Connect(c);
        (await Peer.Connect(c)).Dispose();
        string text = Site.Unique("tab ");
        await pa.Hub.Invoke("SendMessage", a.Id, c.Id, text);
        await older.Wait(text);
        Assert.Equal(1, Online(c.Id));
    }

    /// <summary>
    /// Posts a multipart form to SendMedia; a null fileName leaves out the file part. Returns
    /// mediaUrl on success, otherwise the refusal message.
    /// </summary>
    static async Task<string> SendMedia(Site site, int from, int to, string fileName, byte[] bytes)
    {
        var form = new MultipartFormDataContent { { new StringContent(from + ""), "senderId" }, { new StringContent(to + ""), "receiverId" } };
        if (fileName != null) form.Add(new ByteArrayContent(bytes), "uploadedFile", fileName);
        var result = JsonDocument.Parse(await (await site.Http.PostAsync("/Chat/SendMedia", form)).Content.ReadAsStringAsync()).RootElement;
        return result.GetProperty(result.GetProperty("success").GetBoolean() ? "mediaUrl" : "message").GetString();
    }

    [Fact]
    public async Task SendMediaStoresTheFileAndPushesItToBoth()
    {
        var (a, b) = (await NewUser(), await NewUser());
        using var pa = await Peer.Connect(a);
        using var pb = await Peer.Connect(b);
        // Random bytes, so the downloaded file can be compared with exactly what was sent.
        byte[] bytes = Guid.NewGuid().ToByteArray();
        string url = await SendMedia(a.Site, a.Id, b.Id, "photo.PNG", bytes);
        // The returned URL sits under /UserUploads/ with the extension lowercased (PNG becomes
        // png).
        Assert.Matches("^/UserUploads/.+\\.png$", url);
        await pa.Wait($"sendMediaMessage {a.Id} {b.Id} \"{url}\"");
        await pb.Wait($"sendMediaMessage {a.Id} {b.Id} \"{url}\"");
        Assert.Equal(bytes, await b.Site.Http.GetByteArrayAsync(url));
        Assert.Equal(new[] { url }, Texts(await Messages(b.Site, b.Id, a.Id), "MediaUrl"));

        // An .exe name is refused, and a form without a file gets its own message.
        Assert.Equal("File type not supported.", await SendMedia(a.Site, a.Id, b.Id, "run.exe", bytes));
        Assert.Equal("No file selected.", await SendMedia(a.Site, a.Id, b.Id, null, null));
    }

    /// <summary>
    /// Reads the antiforgery token from the chat page for the receiver and returns a function that
    /// posts text and time with it.
    /// </summary>
    static async Task<Func<string, string, Task<JsonElement>>> ScheduleForm(Site site, int receiver)
    {
        string token = await site.Token("/Chat/Message?userId=" + receiver);
        return (text, when) => site.PostJson("/Chat/ScheduleMessage", ("__RequestVerificationToken", token),
            ("ReceiverId", receiver + ""), ("MessageText", text), ("ScheduledUtc", when));
    }

    [Fact]
    public async Task ScheduledMessageIsDeliveredOnceFromItsSenderAndLive()
    {
        var (a, b) = (await NewUser(), await NewUser());
        using var pb = await Peer.Connect(b);
        var schedule = await ScheduleForm(a.Site, b.Id);
        // Due at second 21-40: the minutely sweep (run up to 15 s late, rows due within 5 s) leaves it to the job.
        var due = DateTime.UtcNow.AddSeconds(7);
        // Worked example: now 12:00:50 gives 12:00:57; second 57 is past 40, so 81 - 57 = 24 s is
        // added, landing at 12:01:21.
        due = due.AddSeconds(due.Second < 21 ? 21 - due.Second : due.Second > 40 ? 81 - due.Second : 0);
        string text = Site.Unique("scheduled ");
        int id = (await schedule(text, due.ToString("o"))).GetProperty("scheduledId").GetInt32();

        // The timeout is the time left until due plus 30 s; this push names its fields senderId
        // and messageText.
        await pb.Wait($"receiveMessage {{\"senderId\":{a.Id},\"messageText\":\"{text}\"", 1, (int)(due - DateTime.UtcNow).TotalSeconds + 30);
        var list = await Messages(b.Site, b.Id, a.Id);
        // Exactly one stored message, sent by a, so the delivery happened once.
        Assert.Equal(new[] { text, a.Id + "" }, Texts(list).Concat(Texts(list, "SenderId")));
        // The scheduled row is marked is_sent and keeps its sender.
        Assert.Equal(text, Site.Scalar("SELECT message_text FROM ScheduledMessages WHERE message_id = @p0 AND sender_id = @p1 AND is_sent = 1", id, a.Id));
    }

    [Fact]
    public async Task ScheduleMessageRefusesBadInputAndMovesPastTimesAMinuteAhead()
    {
        var a = await NewUser();
        // Schedules a message to oneself; only validation and time handling are checked.
        var schedule = await ScheduleForm(a.Site, a.Id);
        Assert.Equal("Missing fields.", (await schedule("", "2030-01-01T10:00:00Z")).GetProperty("message").GetString());
        Assert.Equal("Invalid date format.", (await schedule("x", "tomorrow")).GetProperty("message").GetString());

        // A time one hour in the past is stored about a minute ahead; comparing with UtcNow shows
        // scheduled_time is held in UTC.
        int id = (await schedule("late", DateTime.UtcNow.AddHours(-1).ToString("o"))).GetProperty("scheduledId").GetInt32();
        var at = (DateTime)Site.Scalar("SELECT scheduled_time FROM ScheduledMessages WHERE message_id = @p0", id);
        Assert.InRange((at - DateTime.UtcNow).TotalSeconds, 50, 61);
    }

    [Fact]
    public async Task SendScheduledMessagesActionInsertsItsMessage()
    {
        var b = await NewUser();
        string text = Site.Unique("direct ");
        // Posted from an anonymous client; the action inserts one Messages row for the receiver
        // with this text.
        Assert.True((await new Site().PostForm("/Chat/SendScheduledMessages", ("receiverId", b.Id + ""), ("message", text))).IsSuccessStatusCode);
        Assert.Equal(1, Convert.ToInt32(Site.Scalar("SELECT COUNT(*) FROM Messages WHERE receiver_id = @p0 AND message_text = @p1", b.Id, text)));
    }

    [Fact]
    public async Task QuizServesUpToFiveRandomQuestionsPerLevel()
    {
        var site = new Site();
        Assert.Contains("/Chat/GetQuizQuestions", await site.Get("/Chat/Index"));
        var sets = new HashSet<string>();
        for (int i = 0; i < 4; i++)
        {
            var questions = (await site.GetJson("/Chat/GetQuizQuestions")).EnumerateArray().ToArray();
            // Each response lists five Easy, then five Medium, then five Hard questions, with 15
            // distinct ids.
            Assert.Equal("Easy Medium Hard".Split().SelectMany(l => Enumerable.Repeat(l, 5)), Texts(questions, "DifficultyLevel"));
            Assert.Equal(15, Texts(questions, "QuestionID").Distinct().Count());
            // Four draws are recorded as id sequences; more than one distinct sequence shows the
            // picks vary.
            sets.Add(string.Join(",", Texts(questions, "QuestionID")));
        }
        Assert.True(sets.Count > 1); // random picks of 6 per level
    }
}

// The minutely sweep takes up to a minute: a class of its own runs alongside ChatTests.
public class ChatSweepTests
{
    [Fact]
    public async Task SweepDeliversADueRowOnceFromItsSender()
    {
        var (a, b) = (await ChatTests.NewUser(), await ChatTests.NewUser());
        string text = Site.Unique("swept ");
        // Taken one second before the insert, as the lower bound for SentAt.
        var inserted = DateTime.Now.AddSeconds(-1);
        // Inserts a row due now straight into ScheduledMessages, so only the sweep can deliver it.
        Site.Scalar("INSERT INTO ScheduledMessages (sender_id, receiver_id, message_text, scheduled_time) VALUES (@p0, @p1, @p2, UTC_TIMESTAMP())", a.Id, b.Id, text);
        JsonElement[] list;
        // Polls once a second, for up to 90 s from the insert, until the message appears in the
        // conversation.
        for (var end = inserted.AddSeconds(90); (list = await ChatTests.Messages(b.Site, b.Id, a.Id)).Length == 0 && DateTime.Now < end;) await Task.Delay(1000);
        Assert.Equal(new[] { text, a.Id + "" }, ChatTests.Texts(list).Concat(ChatTests.Texts(list, "SenderId")));
        // SentAt is parsed as local time and must lie between the insert and now.
        Assert.InRange(DateTime.Parse(list[0].GetProperty("SentAt").GetString()), inserted, DateTime.Now);
    }
}

// A user's chat tab: a hub connection on the user's session with ?userId=N, recording what the hub pushes.
class Peer : IDisposable
{
    public readonly HubConnection Conn;
    public readonly IHubProxy Hub;
    readonly List<string> events = new();

    /// <summary>
    /// Start completes the hub handshake before the peer is returned, so events from then on are
    /// recorded.
    /// </summary>
    public static async Task<Peer> Connect((Site Site, int Id, string Name) user) { var peer = new Peer(user.Site, user.Id); await peer.Conn.Start(); return peer; }

    Peer(Site site, int userId)
    {
        // Shares the client's CookieContainer so the hub sees the same session; userId travels in
        // the query string.
        Conn = new HubConnection(Site.Url, "userId=" + userId) { CookieContainer = site.Cookies };
        Hub = Conn.CreateHubProxy("ChatHub");
        // Subscribes to five client events and stores each arrival as the event name plus its
        // arguments in compact JSON. The list is locked because Wait reads it from another thread.
        foreach (var name in "receiveMessage userStatusChanged messagesMarkedAsRead sendMediaMessage messageError".Split())
            Hub.Subscribe(name).Received += args => { lock (events) events.Add(name + " " + string.Join(" ", args.Select(x => x.ToString(Newtonsoft.Json.Formatting.None)))); };
    }

    /// <summary>
    /// Polls every 200 ms until at least count recorded events contain text; once seconds have
    /// passed it fails the test with "no " plus the text.
    /// </summary>
    public async Task Wait(string text, int count = 1, int seconds = 15)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); ; await Task.Delay(200))
        {
            lock (events) if (events.Count(e => e.Contains(text)) >= count) return;
            Assert.True(DateTime.UtcNow < end, "no " + text);
        }
    }

    public void Dispose() => Conn.Dispose();
}
