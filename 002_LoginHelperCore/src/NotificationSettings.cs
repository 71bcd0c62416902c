/*
 * Holds immutable notification settings: a mode, the JSON polling request and its field mapping,
 * and badge watches. AllBadges merges the Badges list with the single BadgeSelector,
 * EffectiveInterval clamps the period, and Validate returns the first problem message or null.
 */
namespace LoginHelper.Core;

/// <summary>
/// 알림 설정.
///
/// URL 폴링은 사이트가 JSON을 주는 경우에 쓴다.
/// </summary>
public sealed record NotificationSettings
{
    /// <summary>none: 없음, poll: JSON URL 폴링.</summary>
    public string Mode { get; init; } = "none";

    // ---- poll 모드 ----
    public string PollUrl { get; init; } = "";
    public string Method { get; init; } = "GET";
    public string Body { get; init; } = "";
    /// <summary>
    /// Read through EffectiveInterval, so a configured 10 becomes 30.
    /// </summary>
    public int IntervalSeconds { get; init; } = 120;
    public string ItemsPath { get; init; } = "";
    public string IdField { get; init; } = "id";
    public string TitleField { get; init; } = "title";
    public string BodyField { get; init; } = "";
    public string LinkField { get; init; } = "";
    public string LinkTemplate { get; init; } = "";
    public string BadgeSelector { get; init; } = "";

    /// <summary>감시할 배지 목록.</summary>
    public IReadOnlyList<BadgeWatch> Badges { get; init; } = [];

    public IReadOnlyList<BadgeWatch> AllBadges
    {
        get
        {
            // Watches with a blank selector are dropped.
            List<BadgeWatch> values = [.. Badges.Where(b => !string.IsNullOrWhiteSpace(b.Selector))];
            // A non-blank BadgeSelector is appended last as a watch labelled 알림.
            values.AddRange(string.IsNullOrWhiteSpace(BadgeSelector) ? [] : [new BadgeWatch("알림", BadgeSelector)]);
            return values;
        }
    }

    /// <summary>과도한 폴링 방지용 하한(초).</summary>
    public static int MinIntervalSeconds => 30;

    /// <summary>실제로 적용되는 주기(하한 적용)</summary>
    public int EffectiveInterval => Math.Max(MinIntervalSeconds, IntervalSeconds);

    /// <summary>설정 검사. 이상이 없으면 null, 문제가 있으면 메시지.</summary>
    public string? Validate(SiteProfile profile)
    {
        // Comparison is case-sensitive, so "Poll" is rejected as unknown.
        if (Mode is not ("none" or "poll"))
            return "알 수 없는 notifications.mode: " + Mode;
        if (Mode == "poll")
        {
            // Poll-only checks run in order and stop at the first failure; the method check is
            // also case-sensitive.
            if (!profile.IsAllowedHost(PollUrl))
                return "notifications.pollUrl이 허용된 사이트 주소가 아닙니다.";
            if (Method is not ("GET" or "POST"))
                return "notifications.method는 GET 또는 POST여야 합니다.";
            if (string.IsNullOrWhiteSpace(IdField))
                return "notifications.idField가 비어 있습니다.";
        }

        return null;
    }
}
