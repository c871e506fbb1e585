/*
 * Exercises feed, post, like, comment, report, search, explore and theme endpoints over HTTP using
 * several separately signed-in Site sessions. Side effects such as notifications, reports and
 * stored messages are checked directly in the database through Count. Feed assertions work on
 * HTML: Section cuts out one post's markup, from its data-id attribute up to the next element with
 * class "post", so a check about one post cannot match its neighbours' text. Each test creates its
 * own users and uniquely named posts.
 */
using System.Text.Json;
using Xunit;

// Feed, posts, likes, comments, reports, search, explore and theme (HomeController, ExploreController, ReportController, ThemeController).
public class FeedTests
{
    // The feed's markup for one post (empty when the post is not in the feed).
    static string Section(string html, string postId)
    {
        // The search starts at the post's data-id and ends before the next post, or runs to the
        // end of the page when none follows. An empty result means the post is not rendered.
        int i = html.IndexOf("data-id=\"" + postId + "\"");
        if (i < 0) return "";
        int j = html.IndexOf("class=\"post\"", i);
        return j < 0 ? html[i..] : html[i..j];
    }

    /// <summary>
    /// Scalar's value is converted, so COUNT results of any integer type compare as int.
    /// </summary>
    static int Count(string sql, params object[] args) => Convert.ToInt32(Site.Scalar(sql, args));

    [Fact]
    public async Task FeedShowsPostsNewestFirstWithAuthorMediaTypeAndLikes()
    {
        var student = new Site(); var alumnus = new Site();
        var (sName, _) = await student.SignedInUser();
        // A year six years before the current one makes this user render as "Alumni" below, while
        // the default gives "Student".
        var (aName, _) = await alumnus.SignedInUser(DateTime.Now.Year - 6);
        var older = await student.NewPost();
        var newer = await alumnus.NewPost(".mp4");
        // The student likes the newer post, so its markup shows "Unlike" and a count of 1 while
        // the older post shows "Like" and 0.
        await student.PostJson("/Home/ToggleLike", ("postId", newer.Id));

        string html = await student.Get("/Home/Index");
        // The newer post's data-id appears earlier in the page, so the feed is ordered newest
        // first.
        Assert.True(html.IndexOf("data-id=\"" + newer.Id + "\"") < html.IndexOf("data-id=\"" + older.Id + "\""));
        string n = Section(html, newer.Id), o = Section(html, older.Id);
        Assert.Contains(aName, n); Assert.Contains("Alumni", n); Assert.Contains("<video src=\"" + newer.Url + "\"", n);
        Assert.Contains("Unlike", n); Assert.Contains("<span class=\"likeCount\">1</span>", n);
        Assert.Contains(sName, o); Assert.Contains("Student", o); Assert.Contains("<img src=\"" + older.Url + "\"", o);
        Assert.Contains(">Like<", o); Assert.Contains("<span class=\"likeCount\">0</span>", o); Assert.Contains(older.Caption, o);
    }

    [Fact]
    public async Task CreatePostSavesAllowedMediaAndRefusesTheRest()
    {
        var s = new Site();
        await s.SignedInUser();
        var post = await s.NewPost();
        Assert.Contains(post.Caption, Section(await s.Get("/Home/Index"), post.Id));
        // The stored file is served unchanged.
        Assert.Equal(Site.Jpeg, await s.Http.GetByteArrayAsync(post.Url));
        // A .mov post is accepted.
        await s.NewPost(".mov");
        var other = new Site(); await other.SignedInUser();
        string sameName = Site.Unique("f") + ".jpg";
        // Two users upload under the same file name, yet the first URL still serves the first
        // upload's bytes. Stored files are therefore not named after the upload name alone.
        string first = (await s.CreatePost("x", sameName, Site.Jpeg)).GetProperty("url").GetString();
        await other.CreatePost("y", sameName, new byte[] { 1, 2, 3 });
        Assert.Equal(Site.Jpeg, await s.Http.GetByteArrayAsync(first));

        async Task Refused(Site site, string file, byte[] data, string message)
        {
            var r = await site.CreatePost("x", file, data);
            Assert.False(r.GetProperty("success").GetBoolean());
            Assert.Contains(message, r.GetProperty("message").GetString());
        }
        await Refused(s, Site.Unique("f") + ".gif", Site.Jpeg, "Only JPG, PNG, MP4, and MOV");
        // One byte over 5 MiB is refused with the size message.
        await Refused(s, Site.Unique("f") + ".png", new byte[5 * 1024 * 1024 + 1], "less than 5MB");
        // With no file at all the reply asks for a valid file.
        await Refused(s, null, null, "valid file");
        // A Site that never signed in gets "Session expired".
        await Refused(new Site(), Site.Unique("f") + ".jpg", Site.Jpeg, "Session expired");
    }

    [Fact]
    public async Task LikeTogglesNotifiesOwnerAndListsLikersNewestFirst()
    {
        var owner = new Site(); var a = new Site(); var b = new Site();
        var (_, ownerId) = await owner.SignedInUser();
        var (_, aId) = await a.SignedInUser();
        var (bName, _) = await b.SignedInUser();
        var post = await owner.NewPost();

        await a.PostJson("/Home/ToggleLike", ("postId", post.Id));
        await b.PostJson("/Home/ToggleLike", ("postId", post.Id));
        // b liked after a, so b is both the top liker and the first entry, which means likers are
        // listed newest first.
        var likers = await a.GetJson("/Home/GetLikers?postId=" + post.Id);
        Assert.Equal(2, likers.GetProperty("totalLikes").GetInt32());
        Assert.Equal(bName, likers.GetProperty("topLikerName").GetString());
        Assert.Equal(bName, likers.GetProperty("likers")[0].GetProperty("username").GetString());
        // a's like produced exactly one "like" notification for the owner.
        Assert.Equal(1, Count("SELECT COUNT(*) FROM Notifications WHERE receiver_user_id = @p0 AND sender_user_id = @p1 AND type = 'like'", ownerId, aId));

        // Toggling a second time removes a's like: the total falls from 2 to 1 and a's feed shows
        // "Like" again.
        await a.PostJson("/Home/ToggleLike", ("postId", post.Id));
        Assert.Equal(1, (await a.GetJson("/Home/GetLikers?postId=" + post.Id)).GetProperty("totalLikes").GetInt32());
        Assert.Contains(">Like<", Section(await a.Get("/Home/Index"), post.Id));

        await owner.PostJson("/Home/ToggleLike", ("postId", post.Id));
        // The owner liking their own post creates no notification from the owner to the owner.
        Assert.Equal(0, Count("SELECT COUNT(*) FROM Notifications WHERE receiver_user_id = @p0 AND sender_user_id = @p0", ownerId));
    }

    [Fact]
    public async Task CommentsAreStoredNewestFirstAndNotifyTheOwner()
    {
        var owner = new Site(); var other = new Site();
        var (_, ownerId) = await owner.SignedInUser();
        var (otherName, otherId) = await other.SignedInUser();
        var post = await owner.NewPost();
        await other.PostJson("/Home/PostComment", ("postId", post.Id), ("text", "first"));
        await owner.PostJson("/Home/PostComment", ("postId", post.Id), ("text", "second"));

        var list = await other.GetJson("/Home/GetComments?postId=" + post.Id);
        Assert.Equal(2, list.GetArrayLength());
        // The owner's "second" comes before the other user's "first", so comments are listed
        // newest first. The owner's comment sends no self-notification.
        Assert.Equal("second", list[0].GetProperty("text").GetString());
        Assert.Equal(otherName, list[1].GetProperty("username").GetString());
        Assert.Equal(1, Count("SELECT COUNT(*) FROM Notifications WHERE receiver_user_id = @p0 AND sender_user_id = @p1 AND type = 'comment'", ownerId, otherId));
        Assert.Equal(0, Count("SELECT COUNT(*) FROM Notifications WHERE receiver_user_id = @p0 AND sender_user_id = @p0", ownerId));
    }

    [Fact]
    public async Task EditHideAndDeleteOwnPost()
    {
        var owner = new Site(); var other = new Site();
        var (_, ownerId) = await owner.SignedInUser(); await other.SignedInUser();
        var post = await owner.NewPost(); var kept = await owner.NewPost();
        string caption = Site.Unique("edited");
        // A non-owner's edit and hide both fail.
        foreach (var action in new[] { "EditPost", "HidePost" })
            Assert.False((await other.PostJson("/Home/" + action, ("postId", post.Id), ("caption", "x"))).GetProperty("success").GetBoolean());
        Assert.True((await owner.PostJson("/Home/EditPost", ("postId", post.Id), ("caption", caption))).GetProperty("success").GetBoolean());
        Assert.Contains(caption, Section(await owner.Get("/Home/Index"), post.Id));

        // Hide is offered on one's own posts; a hidden post leaves the feed for everyone and is unhidden from the own profile
        Assert.Contains("hidePost", Section(await owner.Get("/Home/Index"), post.Id));
        // The hide control appears only in the owner's feed.
        Assert.DoesNotContain("hidePost", Section(await other.Get("/Home/Index"), post.Id));
        Assert.Equal("Post hidden from your feed!", (await owner.PostJson("/Home/HidePost", ("postId", post.Id))).GetProperty("message").GetString());
        // A non-owner cannot unhide the post, and it stays out of both feeds while the other post
        // remains.
        Assert.False((await other.PostJson("/Home/UnhidePost", ("postId", post.Id))).GetProperty("success").GetBoolean());
        foreach (var feed in new[] { await owner.Get("/Home/Index"), await other.Get("/Home/Index") })
        {
            Assert.Equal("", Section(feed, post.Id));
            Assert.Contains(kept.Caption, Section(feed, kept.Id));
        }
        // The owner's own profile offers Unhide with the post's data-id, while the public profile
        // seen by another user does not.
        Assert.Contains($"data-id=\"{post.Id}\">Unhide<", await owner.Get("/SelfProfile/Index"));
        Assert.DoesNotContain(">Unhide<", await other.Get("/PublicProfile/Index/" + ownerId));
        await owner.PostJson("/Home/UnhidePost", ("postId", post.Id));
        Assert.Contains(caption, Section(await other.Get("/Home/Index"), post.Id));

        // Post returns raw text, and the non-owner's delete reply contains "not your post". The
        // row still exists afterwards.
        Assert.Contains("not your post", await other.Post("/Home/DeletePost", ("postId", post.Id)));
        Assert.Equal(1, Count("SELECT COUNT(*) FROM Posts WHERE post_id = @p0", post.Id));
        Assert.True((await owner.PostJson("/Home/DeletePost", ("postId", post.Id))).GetProperty("success").GetBoolean());
        Assert.Equal("", Section(await owner.Get("/Home/Index"), post.Id));
    }

    [Fact]
    public async Task FiveDifferentReportersRemoveAPost()
    {
        var owner = new Site();
        var (_, ownerId) = await owner.SignedInUser();
        var post = await owner.NewPost();
        var reporters = Enumerable.Range(0, 5).Select(_ => new Site()).ToArray();
        // Signing in runs concurrently; ids[i] matches reporters[i].
        var ids = await Task.WhenAll(reporters.Select(async r => (await r.SignedInUser()).Id));

        string reason = Site.Unique("spam");
        // A session that is not signed in fails on all four actions. The check below confirms that
        // no report or comment was stored.
        foreach (var action in new[] { "/Home/ReportPost", "/Report/SubmitReport", "/Home/ToggleLike", "/Home/PostComment" })
            Assert.False((await new Site().PostJson(action, ("postId", post.Id), ("reason", reason), ("text", "x"))).GetProperty("success").GetBoolean());
        Assert.Equal(0, Count("SELECT COUNT(*) FROM Reports WHERE post_id = @p0", post.Id) + Count("SELECT COUNT(*) FROM Comments WHERE post_id = @p0", post.Id));
        // ReportPost stores the given reason.
        Assert.True((await reporters[0].PostJson("/Home/ReportPost", ("postId", post.Id), ("reason", reason))).GetProperty("success").GetBoolean());
        Assert.Equal(1, Count("SELECT COUNT(*) FROM Reports WHERE post_id = @p0 AND reason = @p1", post.Id, reason));

        async Task<JsonElement> Report(int i) => await reporters[i].PostJson("/Report/SubmitReport", ("postId", post.Id), ("reason", "spam"));
        Assert.False((await Report(0)).GetProperty("removed").GetBoolean());
        // After reporter 0's ReportPost and SubmitReport, one row names the owner as reported user
        // and reporter 0 as reporter.
        Assert.Equal(1, Count("SELECT COUNT(*) FROM Reports WHERE post_id = @p0 AND reported_user_id = @p1 AND reported_by_user_id = @p2", post.Id, ownerId, ids[0]));
        // Reporters 0 to 3 report again, reporter 0 for the third time, and the post stays.
        // Repeats by the same reporter do not reach the removal point.
        for (int i = 0; i < 4; i++) Assert.False((await Report(i)).GetProperty("removed").GetBoolean());
        Assert.Contains(post.Url, await owner.Get("/Home/Index"));

        // The fifth distinct reporter triggers removal, and the reply says so. The post's media
        // then disappears from the owner's feed.
        var last = await Report(4);
        Assert.True(last.GetProperty("removed").GetBoolean());
        Assert.Contains("removed", last.GetProperty("message").GetString());
        Assert.DoesNotContain(post.Url, await owner.Get("/Home/Index"));
    }

    [Fact]
    public async Task SearchSuggestsUsersAndBadgeCountsUnreadMessages()
    {
        string tag = Site.Unique("Tag");
        // Six users share one full name, but suggestions stop at 5.
        var made = await Task.WhenAll(Enumerable.Range(0, 6).Select(_ => new Site().Register(fullName: "Full " + tag)));
        var s = new Site();
        var (_, meId) = await s.SignedInUser();
        var byName = await s.GetJson("/Home/SearchSuggestions?term=" + tag);
        Assert.Equal(5, byName.GetArrayLength());
        var byUser = (await s.GetJson("/Home/SearchSuggestions?term=" + made[0].Username))[0];
        Assert.Equal(made[0].Username, byUser.GetProperty("username").GetString());
        // A user without a picture gets the default image path.
        Assert.Equal("/Content/images/default.jpg", byUser.GetProperty("profilePicture").GetString());

        Assert.Equal(0, (await s.GetJson("/Home/GetNewMessageCount")).GetProperty("count").GetInt32());
        // A message inserted straight into the table raises the unread count from 0 to 1.
        Site.Scalar("INSERT INTO Messages (sender_id, receiver_id, message_text) VALUES (@p0, @p1, 'hi')", Site.UserId(made[0].Username), meId);
        Assert.Equal(1, (await s.GetJson("/Home/GetNewMessageCount")).GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task ExploreListsPostsWithMedia()
    {
        var s = new Site();
        var (name, _) = await s.SignedInUser();
        var post = await s.NewPost();
        string html = await s.Get("/Explore/Index");
        Assert.Contains("<img src=\"" + post.Url + "\"", html);
        Assert.Contains(post.Caption, html);
        Assert.Contains(name, html);
    }

    [Fact]
    public async Task ThemeIsSavedAndEmptyValuesKeepTheOldOnes()
    {
        var s = new Site();
        await s.SignedInUser();
        async Task Theme(string font, int hue)
        {
            var t = await s.GetJson("/Theme/GetUserTheme");
            Assert.Equal(font, t.GetProperty("fontSize").GetString());
            Assert.Equal(hue, t.GetProperty("primaryHue").GetInt32());
        }
        // An empty fontSize keeps "18px" while the hue changes to 30. Omitting primaryHue then
        // keeps 30 while the font changes.
        await s.Post("/Theme/SaveUserTheme", ("fontSize", "18px"), ("primaryHue", "200"));
        await Theme("18px", 200);
        await s.Post("/Theme/SaveUserTheme", ("fontSize", ""), ("primaryHue", "30"));
        await Theme("18px", 30);
        await s.Post("/Theme/SaveUserTheme", ("fontSize", "14px"));
        await Theme("14px", 30);
    }
}
