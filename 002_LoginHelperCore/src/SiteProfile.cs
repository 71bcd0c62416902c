/*
 * Classifies a URL against one site: whether its host is allowed, and whether its path starts with
 * a login or expired-session prefix; both path checks need an allowed host first.
 */
namespace LoginHelper.Core;

/// <summary>사이트 주소 규칙 — 허용 호스트(하위 도메인 포함), 로그인·만료 경로 접두어</summary>
public sealed record SiteProfile
{
    public IReadOnlyList<string> AllowedHosts { get; init; } = [];
    public IReadOnlyList<string> LoginPaths { get; init; } = [];
    public IReadOnlyList<string> ExpiredPaths { get; init; } = [];

    /// <summary>http/https 절대 주소이고 호스트가 허용 목록(또는 그 하위 도메인)인지</summary>
    public bool IsAllowedHost(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme is "http" or "https"
        && AllowedHosts.Any(h => uri.Host.Equals(h, StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));

    public bool IsLoginPage(string url) => StartsWithAny(url, LoginPaths);

    public bool IsExpiredUrl(string url) => StartsWithAny(url, ExpiredPaths);

    /// <summary>
    /// Empty prefixes are skipped, and IsAllowedHost runs first, so new Uri only ever sees absolute
    /// http or https addresses.
    /// </summary>
    private bool StartsWithAny(string url, IReadOnlyList<string> prefixes) =>
        IsAllowedHost(url)
        && prefixes.Any(p => p.Length > 0 && new Uri(url).PathAndQuery.StartsWith(p, StringComparison.OrdinalIgnoreCase));
}
