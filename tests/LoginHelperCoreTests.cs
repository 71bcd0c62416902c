/*
 * Checks the login helper's pure decision code with fixed inputs: keep-alive choice and interval,
 * site URL rules, login blocking windows, dialog answers, notice-list parsing, notification
 * polling, badges and install layout. Every time is an offset from the fixed Now, so each window
 * is tested just before and just after its edge. HTML and JSON inputs are inline strings, and
 * nothing touches a browser or the network.
 */
using LoginHelper.Core;

namespace Tests;

public class LoginHelperCoreTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 13, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The empty login prefix is skipped by StartsWithAny, so it never makes every page a login
    /// page.
    /// </summary>
    static readonly SiteProfile Site = new()
    {
        AllowedHosts = ["site.example"],
        LoginPaths = ["/member/login", ""],
        ExpiredPaths = ["/error/session"],
    };
    /// <summary>
    /// Empty selectors and id pattern, so NoticeBoard has to find rows, links and ids by itself.
    /// </summary>
    static readonly NoticeBoardSettings Auto = new() { RowSelector = "", LinkSelector = "", IdPattern = "" };
    const string ListUrl = "https://site.example/board/list.do";

    [Fact]
    public void SessionPolicyDecidesKeepAlive()
    {
        Assert.Equal(KeepAliveAction.Skip, SessionPolicy.Decide(true, TimeSpan.Zero, true, true, true));
        Assert.Equal(KeepAliveAction.Ping, SessionPolicy.Decide(false, TimeSpan.FromHours(1), true, true, false));
        Assert.Equal(KeepAliveAction.Reload, SessionPolicy.Decide(false, TimeSpan.Zero, false, false, true));
        // With the same flags, two minutes idle gives Ping, while exactly IdleBeforeReload gives
        // Reload, so reaching the limit is enough.
        Assert.Equal(KeepAliveAction.Ping, SessionPolicy.Decide(true, TimeSpan.FromMinutes(2), false, false, true));
        Assert.Equal(KeepAliveAction.Reload, SessionPolicy.Decide(true, SessionPolicy.IdleBeforeReload, false, false, true));
        Assert.Equal(15, SessionPolicy.NormalizeInterval(15));
        // 15 is kept as given, while 7 is replaced by the default.
        Assert.Equal(SessionPolicy.DefaultIntervalMinutes, SessionPolicy.NormalizeInterval(7));
        // "/member/login.do?next=/" on the www subdomain starts with "/member/login";
        // "/ERROR/session.jsp" matches "/error/session" ignoring case; other.example fails on its
        // host.
        Assert.True(SessionPolicy.LooksExpired(Site, "https://www.site.example/member/login.do?next=/"));
        Assert.True(SessionPolicy.LooksExpired(Site, "https://site.example/ERROR/session.jsp"));
        Assert.False(SessionPolicy.LooksExpired(Site, "https://site.example/board/list.do"));
        Assert.False(SessionPolicy.LooksExpired(Site, "https://other.example/member/login.do"));
    }

    /// <summary>
    /// "site.example.other.example" ends with ".other.example", not ".site.example"; ftp fails the
    /// scheme check; the relative path and the plain text are not absolute URIs.
    /// </summary>
    [Theory]
    [InlineData("https://site.example/a", true)]
    [InlineData("http://WWW.Site.Example/a", true)]
    [InlineData("https://notsite.example/a", false)]
    [InlineData("https://site.example.other.example/a", false)]
    [InlineData("ftp://site.example/a", false)]
    [InlineData("/member/login.do", false)]
    [InlineData("not an address", false)]
    public void SiteProfileAllowsItsHostsAndSubdomainsOnly(string url, bool allowed)
    {
        Assert.Equal(allowed, Site.IsAllowedHost(url));
        // The "/board" paths never start with "/member/login", and the empty prefix is skipped, so
        // no URL here is a login page.
        Assert.False(Site.IsLoginPage(url.Replace("/a", "/board")));
    }

    [Fact]
    public void LoginGuardBlocksRepeatedLogins()
    {
        var guard = new LoginGuard();
        // Without credentials, the first argument is false and the guard reports NoCredentials
        // before looking at attempts.
        Assert.Equal(LoginBlock.NoCredentials, guard.Check(false, Now));
        for (var i = 0; i < LoginGuard.MaxAttemptsPerWindow; i++)
        {
            Assert.Equal(LoginBlock.None, guard.Check(true, Now));
            guard.RecordAttempt(Now);
        }
        // After MaxAttemptsPerWindow attempts at Now, logins are still blocked after four minutes
        // and free again after six, so the window ends between the two.
        Assert.Equal(LoginBlock.TooManyAttempts, guard.Check(true, Now.AddMinutes(4)));
        Assert.Equal(LoginBlock.None, guard.Check(true, Now.AddMinutes(6)));

        // A lockout failure blocks until Now plus ten minutes and lifts by the eleventh.
        guard.RecordFailure("잠김", lockout: true, Now);
        Assert.Equal(LoginBlock.LockedOut, guard.Check(true, Now.AddMinutes(10)));
        Assert.Equal(LoginBlock.None, guard.Check(true, Now.AddMinutes(11)));
        // A plain failure keeps blocking a day later, until Reset or a success.
        guard.RecordFailure("틀림", lockout: false, Now.AddMinutes(11));
        Assert.Equal(LoginBlock.Failed, guard.Check(true, Now.AddDays(1)));
        Assert.Equal("틀림", guard.LastFailureMessage);
        Assert.NotEqual("", LoginGuard.Describe(LoginBlock.Failed));
        Assert.Equal("", LoginGuard.Describe(LoginBlock.None));

        guard.Reset();
        Assert.Equal(LoginBlock.None, guard.Check(true, Now.AddDays(1)));
        Assert.Null(guard.LastSuccess);
        guard.RecordFailure("틀림", false, Now);
        // A success clears the failure count and records its time.
        guard.RecordSuccess(Now);
        Assert.Equal(0, guard.ConsecutiveFailures);
        Assert.Equal(Now, guard.LastSuccess);
    }

    [Fact]
    public void DialogPolicyAnswersDialogsAndKeepsRecentOnes()
    {
        // Keywords split on commas and new lines, are trimmed, and lose empties and repeats, so
        // the text gives two keywords.
        var policy = new DialogPolicy { AskKeywords = DialogPolicy.ParseKeywords("삭제, 결제\n삭제,,") };
        Assert.Equal(["삭제", "결제"], policy.AskKeywords);
        Assert.Equal(DialogDecision.AutoAccept, policy.Decide(DialogKind.Alert, "삭제할까요?", Now));
        // Keywords do nothing until AskKeywordsEnabled is set: EffectiveAskKeywords is empty and
        // the alert is accepted.
        Assert.Empty(policy.EffectiveAskKeywords);

        policy.AskKeywordsEnabled = true;
        Assert.True(policy.MatchesAskKeyword("결제를 진행합니다"));
        // With keywords on, a Prompt or Confirm containing one is asked, while an Alert without
        // any is still accepted.
        Assert.Equal(DialogDecision.Ask, policy.Decide(DialogKind.Prompt, "삭제할까요?", Now));
        Assert.Equal(DialogDecision.Ask, policy.Decide(DialogKind.Confirm, "삭제할까요?", Now));
        Assert.Equal(DialogDecision.AutoAccept, policy.Decide(DialogKind.Alert, "저장했습니다", Now));

        policy.Pause(Now, TimeSpan.FromMinutes(5));
        // While paused, even a BeforeUnload dialog is asked. At exactly five minutes the pause is
        // over, so the end is exclusive.
        Assert.Equal(DialogDecision.Ask, policy.Decide(DialogKind.BeforeUnload, "", Now.AddMinutes(4)));
        Assert.False(policy.IsPaused(Now.AddMinutes(5)));
        policy.Pause(Now, TimeSpan.FromMinutes(5));
        policy.Resume();
        Assert.False(policy.IsPaused(Now));
        // askAll asks for a confirm with no keyword at all.
        policy.Mode = "askAll";
        Assert.Equal(DialogDecision.Ask, policy.Decide(DialogKind.Confirm, "", Now));

        // Capacity 2: after three adds only the newest two remain, and the snapshot lists the
        // newest first.
        var recent = new RecentList<HandledDialog>(2);
        foreach (var message in new[] { "하나", "둘", "셋" })
            recent.Add(new HandledDialog(Now, DialogKind.Alert, message, true, false));
        Assert.Equal(["셋", "둘"], recent.Snapshot().Select(d => d.Message));
    }

    /// <summary>
    /// A header row plus three data rows; the last row repeats post 1732, and the dates use two
    /// formats.
    /// </summary>
    const string BiddingTable = """
        <table><tbody>
        <tr><th>번호</th><th>제목</th></tr>
        <tr><td class="subject"><a href="#" onclick="showDetail(1733, 'Bidding')">연말 휴무 안내</a></td><td>2026-12-12</td></tr>
        <tr><td class="subject"><a href="#" onclick="showDetail(1732, 'Bidding')">입찰 일정 안내</a></td><td>2026.12.01</td></tr>
        <tr><td class="subject"><a href="#" onclick="showDetail(1732, 'Bidding')">입찰 일정 안내</a></td><td>2026.12.01</td></tr>
        </tbody></table>
        """;

    [Fact]
    public void NoticeBoardFindsNewPosts()
    {
        var seen = new SeenSet();
        // The first Fresh call on an empty set returns nothing, yet it records 1700 and 1732 as
        // seen.
        Assert.Empty(seen.Fresh(NoticeBoard.Parse(BiddingTable.Replace("1733", "1700"), ListUrl, Auto), p => p.Id));
        // On the real page only 1733 is new, since 1732 was seen in the first call.
        var fresh = seen.Fresh(NoticeBoard.Parse(BiddingTable, ListUrl, Auto), p => p.Id);
        var post = Assert.Single(fresh);
        // The href is "#" with an onclick, so the post has no link; the date text is kept as
        // written.
        Assert.Equal(new NoticePost("1733", "연말 휴무 안내", null!, "2026-12-12"), post);
        // Three rows are found but only two posts, because the repeated 1732 row collapses into
        // one.
        Assert.Equal("공지 목록: 행 3개, 글 2개 인식, 식별: 글 번호, 링크 형태: onclick showDetail(####, 'Bidding')",
            NoticeBoard.Describe(BiddingTable, ListUrl, Auto));

        var restored = new SeenSet();
        // Seeding from Ids makes the restored set treat the same page as already seen.
        restored.Seed(seen.Ids);
        Assert.Empty(restored.Fresh(NoticeBoard.Parse(BiddingTable, ListUrl, Auto), p => p.Id));
    }

    [Fact]
    public void NoticeBoardPicksTheTokenThatDiffersPerRow()
    {
        // "BBS001" is the same in every row, so the number, which differs per row, is taken as the
        // id.
        var coded = BiddingTable.Replace("(1733, 'Bidding')", "('BBS001', '1733')").Replace("(1732, 'Bidding')", "('BBS001', '1732')");
        Assert.Equal(["1733", "1732"], NoticeBoard.Parse(coded, ListUrl, Auto).Select(p => p.Id));
        // When every token is the same in both rows, ids fall back to "t:" title hashes; the two
        // titles differ, so two posts remain.
        var same = NoticeBoard.Parse(coded.Replace("1732", "1733"), ListUrl, Auto);
        Assert.Equal(2, same.Count);
        Assert.All(same, p => Assert.StartsWith("t:", p.Id));
    }

    [Fact]
    public void NoticeBoardReadsListItemsCustomIdsAndHashesTitles()
    {
        const string list = """
            <ul class="board_list">
            <li data-key="art-A77"><a href="read.do?no=501">첫 공지 제목</a> 2026/12/02</li>
            <li data-key="art-B78"><a href="read.do?no=502">둘째 공지 제목</a></li>
            <li><a href="read.do">2</a></li>
            </ul>
            """;
        // The id comes from the no= query of the href, and the link is resolved against the folder
        // of ListUrl. The third item, with no number and a one-character title, gives no post.
        var posts = NoticeBoard.Parse(list, ListUrl, Auto);
        Assert.Equal(["501", "502"], posts.Select(p => p.Id));
        Assert.Equal("https://site.example/board/read.do?no=501", posts[0].Link);
        Assert.Equal("2026/12/02", posts[0].Date);

        // A custom IdPattern takes its first group from the data-key text instead of the href
        // number.
        var custom = Auto with { IdPattern = @"art-(\w+)" };
        Assert.Equal(["A77", "B78"], NoticeBoard.Parse(list, ListUrl, custom).Select(p => p.Id));

        // A javascript: href gives no link, and with no number anywhere the id becomes a title
        // hash; Describe reports this.
        const string plain = """<table><tr><td class="title"><a href="javascript:open()">번호 없는 공지</a></td></tr></table>""";
        var hashed = Assert.Single(NoticeBoard.Parse(plain, ListUrl, Auto));
        Assert.StartsWith("t:", hashed.Id);
        Assert.Null(hashed.Link);
        Assert.Contains("식별: 제목 해시(번호 못 찾음)", NoticeBoard.Describe(plain, ListUrl, Auto));
    }

    [Fact]
    public void NotificationFeedReportsOnlyNewItems()
    {
        var settings = new NotificationSettings
        {
            Mode = "poll", PollUrl = "https://api.site.example/alarm", IntervalSeconds = 10,
            ItemsPath = "data.list", IdField = "no", TitleField = "subject", LinkTemplate = "/notice/view?id={id}",
            Badges = [new BadgeWatch("쪽지", ".msg"), new BadgeWatch("빈칸", " ")], BadgeSelector = ".alarm",
        };
        // Validate returns null when the settings are valid and an error otherwise. A poll host
        // outside the site, a lowercase method or a capitalized mode each fail, so these values
        // are matched case-sensitively.
        Assert.Null(settings.Validate(Site));
        Assert.NotNull((settings with { PollUrl = "https://other.example/alarm" }).Validate(Site));
        Assert.NotNull((settings with { Method = "get" }).Validate(Site));
        Assert.NotNull((settings with { Mode = "Poll" }).Validate(Site));
        // The badge with a blank selector is dropped, and BadgeSelector adds a badge named 알림.
        Assert.Equal(["쪽지", "알림"], settings.AllBadges.Select(b => b.Name));
        // IntervalSeconds 10 is below the minimum, so the minimum is used.
        Assert.Equal(NotificationSettings.MinIntervalSeconds, settings.EffectiveInterval);

        static string Json(params int[] ids) =>
            """{"data":{"list":[""" + string.Join(",", ids.Select(i => $$"""{"no":{{i}},"subject":"공지&amp;<b>{{i}}</b>"}""")) + "]}}";
        var feed = new NotificationFeed(settings, "https://site.example/main");
        // The first Update only records ids; the second reports just id 3, with its link built
        // from LinkTemplate against the page URL.
        Assert.Empty(feed.Update(Json(1, 2)));
        var added = Assert.Single(feed.Update(Json(1, 2, 3)));
        Assert.Equal(new SiteNotice("3", "공지& 3", "", "https://site.example/notice/view?id=3"), added);
        Assert.Equal(["1", "2", "3"], feed.SeenIds);
        // A list that is a JSON object instead of an array yields no items.
        Assert.Empty(feed.Parse("""{"data":{"list":{}}}"""));

        var restored = new NotificationFeed(settings, "https://site.example/main");
        restored.Seed(feed.SeenIds);
        // After seeding, the first Update already reports new ids, so seeding takes the place of
        // the silent first call.
        Assert.Equal(["4"], restored.Update(Json(2, 3, 4)).Select(n => n.Id));

        var deduper = new NoticeDeduper(TimeSpan.FromMinutes(1));
        Assert.True(deduper.ShouldShow("제목", "본문", Now));
        // Within a one-minute window the same title and body are suppressed at exactly 60 s and
        // shown again at 61 s.
        Assert.False(deduper.ShouldShow("제목", "본문", Now.AddSeconds(60)));
        Assert.True(deduper.ShouldShow("제목", "본문", Now.AddSeconds(61)));

        // Describe prints nesting with field names and an item count, and a marker for text that
        // is not JSON.
        Assert.Equal("{data{list[{no, subject}]×2}}", JsonShape.Describe(Json(1, 2)));
        Assert.Equal("(JSON 아님)", JsonShape.Describe("<html>"));
    }

    [Fact]
    public void BadgeCountsIncreases()
    {
        // "99+" reads as 99, a blank reads as 0, and text without a number reads as null.
        Assert.Equal(99, Badge.Parse("99+"));
        Assert.Equal(0, Badge.Parse(" "));
        Assert.Null(Badge.Parse("new"));
        Assert.True(Badge.Increased(Badge.Parse("3"), Badge.Parse("5")));
        Assert.False(Badge.Increased(5, 5));
        // An unknown earlier count never counts as an increase.
        Assert.False(Badge.Increased(null, 5));
    }

    [Fact]
    public void InstallLayoutReadsTheInstall()
    {
        var root = Path.Combine(Path.GetTempPath(), "Helper");
        var files = new HashSet<string> { Path.Combine(root, "Update.exe"), Path.Combine(root, "current", "sq.version") };
        // The set holds the lowercase "current" path while the argument says "Current", and the
        // root is still found, so the lookups are built from the root rather than from the
        // spelling of the argument.
        Assert.Equal(root, InstallLayout.VelopackRootOf(Path.Combine(root, "Current") + "/", files.Contains));
        Assert.Null(InstallLayout.VelopackRootOf(Path.Combine(root, "app"), files.Contains));
        // Update.exe alone is not enough to make a root.
        Assert.False(InstallLayout.IsVelopackRoot(root, f => f.EndsWith("Update.exe")));
        Assert.Equal(Path.Combine(root, "app", "Helper.exe"), InstallLayout.StableExe(root + "/", "Helper.exe"));

        // IsUnder strips quotes, ignores case and needs a folder boundary, so Helper2 is not under
        // Helper.
        Assert.True(InstallLayout.IsUnder(@"""C:\Apps\Helper\app\Helper.exe""", @"c:\apps\helper\"));
        Assert.False(InstallLayout.IsUnder(@"C:\Apps\Helper2\Helper.exe", @"C:\Apps\Helper"));
        // A quoted command gives the path inside the quotes; an unquoted one gives the path up to
        // the first space.
        Assert.Equal(@"C:\Program Files\Helper\Helper.exe", InstallLayout.ExeOfCommand(@"""C:\Program Files\Helper\Helper.exe"" --tray"));
        Assert.Equal(@"C:\Apps\Helper\Helper.exe", InstallLayout.ExeOfCommand(@"C:\Apps\Helper\Helper.exe -x"));
        Assert.True(InstallLayout.CommandPointsInto(@"C:\Apps\Helper\app\Helper.exe --tray", @"C:\Apps\Helper"));
        Assert.False(InstallLayout.CommandPointsInto("", @"C:\Apps\Helper"));

        // With no earlier run a migration is due; after 19 hours it is not yet due, and after 20
        // hours it is.
        Assert.True(InstallLayout.MigrationDue(null, Now));
        Assert.False(InstallLayout.MigrationDue(Now.AddHours(-19), Now));
        Assert.True(InstallLayout.MigrationDue(Now.AddHours(-20), Now));
    }
}
