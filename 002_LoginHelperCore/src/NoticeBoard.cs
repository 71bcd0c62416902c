using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace LoginHelper.Core;

/// <summary>
/// 최신 공지 게시판 목록 감시.
///
/// 공지 목록 페이지를 파싱해 글을 찾는다. 행은 &lt;tr&gt;(없으면 목록 컨테이너의 li),
/// 제목 링크는 제목 칸의 링크 또는 행 안에서 가장 긴 앵커로 찾는다.
///
/// 글 번호는 다음 순서로 찾는다.
///  - idPattern: 사용자 정규식. 첫 캡처(없으면 전체 일치)가 번호.
///  - 링크의 onclick/href, 행의 onclick, data- 속성에서 키=값 패턴, 따옴표 문자열, 긴 숫자 순.
///    토큰이 여럿이면 행마다 값이 다른 위치를 고른다.
///  - 번호를 못 찾으면 제목+날짜를 해시한 t: 식별자를 쓴다.
///
/// 설계 원칙: 거짓 음성(새 글을 놓침)보다 거짓 양성(알림 한 번 더)이 낫다.
/// </summary>
public static partial class NoticeBoard
{
    /// <summary>
    /// One parser instance is reused for every call, both in Parse and in Describe.
    /// </summary>
    private static readonly HtmlParser Parser = new();

    public static IReadOnlyList<NoticePost> Parse(string html, string baseUrl, NoticeBoardSettings settings)
    {
        var document = Parser.ParseDocument(html);
        var rows = FindRows(document, settings);

        var entries = new List<(IElement Row, IElement Link, string Title, IReadOnlyList<string> Tokens)>();
        foreach (var row in rows)
        {
            var link = FindLink(row, settings);
            if (link == null) continue;
            var title = Clean(link.TextContent);
            if (title.Length < 2 || IsPagination(title)) continue;
            entries.Add((row, link, title, Tokens(row, link)));
        }

        // 토큰을 가진 행이 있으면 그중에서 같은 위치를 고른다. onclick="showDetail(1732 ,
        // 'Bidding')"처럼 글 번호와 게시판 구분 코드가 한 행에 같이 있으면 행마다 값이
        // 다른 위치를 써야 글마다 다른 번호가 된다.
        var position = BestTokenPosition(entries.Select(e => e.Tokens).ToList());

        // Ids are de-duplicated within one page, so a post that appears twice (for example pinned
        // and again in the list) is returned once, at its first position.
        var posts = new List<NoticePost>();
        var seen = new HashSet<string>();
        foreach (var (row, link, title, tokens) in entries)
        {
            var id = CustomId(row, link, settings);
            if (id == null)
            {
                // The chosen token position applies to every row, and a row with fewer tokens
                // falls back to the title hash.
                id = position >= 0 && position < tokens.Count ? tokens[position] : null;
                // The fallback id hashes title and date, so two posts with the same title on the
                // same day collapse into one, and a post whose title is edited gets a new id.
                id ??= "t:" + Hash(title + "|" + FindDate(row));
            }
            if (!seen.Add(id)) continue;
            posts.Add(new NoticePost(id, title, Href(link, baseUrl), FindDate(row)));
        }
        return posts;
    }

    /// <summary>진단용: 행 수, 글 수, 식별 방식, 링크 형태(값은 숫자를 #로 가림).</summary>
    public static string Describe(string html, string baseUrl, NoticeBoardSettings settings)
    {
        // Rows are found again here only to report their count and the first link's shape, and
        // Parse itself repeats the parse.
        var rows = FindRows(Parser.ParseDocument(html), settings);
        var posts = Parse(html, baseUrl, settings);
        var link = rows.Select(r => FindLink(r, settings)).FirstOrDefault(l => l != null);
        var linkKind = link == null ? "링크 없음"
            : link.GetAttribute("onclick") is { Length: > 0 } oc ? "onclick " + Masked(oc)
            : link.GetAttribute("href") is { Length: > 0 } hr ? "href " + Masked(hr) : "속성 없음";
        // "Title hash" is reported only when every post fell back to it; a mix counts as post
        // numbers.
        var idMode = posts.Count == 0 ? "-"
            : posts.Count(p => p.Id.StartsWith("t:", StringComparison.Ordinal)) == posts.Count
                ? "제목 해시(번호 못 찾음)" : "글 번호";
        return $"공지 목록: 행 {rows.Count}개, 글 {posts.Count}개 인식, 식별: {idMode}, 링크 형태: {linkKind}";
    }

    static IReadOnlyList<IElement> FindRows(IDocument document, NoticeBoardSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.RowSelector))
            return document.QuerySelectorAll(settings.RowSelector).ToList();
        // table 표준 구조. 헤더 행(th)은 앵커가 없어 자연히 제외된다.
        var rows = document.QuerySelectorAll("table tbody tr").Where(r => r.QuerySelector("a") != null).ToList();
        if (rows.Count > 0) return rows;
        // 표가 아니면 목록 컨테이너의 li.
        return document
            .QuerySelectorAll("[class*=board] li, [class*=bbs] li, [class*=list] li, [class*=notice] li")
            .Where(li => li.QuerySelector("a") != null).ToList();
    }

    static IElement? FindLink(IElement row, NoticeBoardSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.LinkSelector))
            return row.QuerySelector(settings.LinkSelector);
        // 제목으로 보이는 칸의 링크를 우선한다. 그래야 제목 앞에 분류 배지나
        // 다른 곳으로 가는 링크가 있어도 제목 링크를 고른다.
        var byClass = row.QuerySelector("[class*=subject] a, [class*=title] a, [class*=tit] a, td.left a, td.al a");
        // A title-cell link with under two characters of text, such as an icon or an empty anchor,
        // is passed over for the longest anchor in the row.
        if (byClass != null && Clean(byClass.TextContent).Length >= 2) return byClass;
        return row.QuerySelectorAll("a").OrderByDescending(a => Clean(a.TextContent).Length).FirstOrDefault();
    }

    /// <summary>사용자 패턴. 캡처가 있으면 첫 캡처를, 없으면 전체 일치를 쓴다.</summary>
    static string? CustomId(IElement row, IElement link, NoticeBoardSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.IdPattern)) return null;
        // The pattern is compiled on every call, once per row, and an invalid pattern throws here
        // during parsing.
        var regex = new Regex(settings.IdPattern);
        foreach (var source in Sources(row, link))
        {
            if (source.Length == 0) continue;
            var m = regex.Match(source);
            // With a capture group the id comes from group 1 even when that group did not take
            // part in the match, which yields an empty string.
            if (m.Success) return m.Groups.Count > 1 ? m.Groups[1].Value : m.Value;
        }
        return null;
    }

    /// <summary>행의 글 번호 토큰. 토큰을 내주는 첫 원천에서 모두 담는다.
    /// 여럿일 수 있다는 점에 주의한다 - onclick="showDetail(1732, 'Bidding')"은
    /// 글 번호와 게시판 구분 코드를 같이 가진다. 그래서 행당 토큰 하나를 고르지
    /// 않고 전부 모아 BestTokenPosition에 넘긴다.</summary>
    static IReadOnlyList<string> Tokens(IElement row, IElement link)
    {
        var tokens = new List<string>();
        foreach (var source in Sources(row, link))
        {
            // Placeholder hrefs such as "#" or "javascript:void(0)" are skipped so the next source
            // can supply the number.
            if (source.Length == 0 || source == "#" || source.StartsWith("javascript:void", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (Match m in KeyValueId().Matches(source)) tokens.Add(m.Groups[1].Value);
            foreach (Match m in QuotedId().Matches(source)) tokens.Add(m.Groups[1].Value);
            // Bare numbers are a last resort within a source, used only if neither key=value nor
            // quoted tokens matched, because they also catch dates and sizes.
            if (tokens.Count == 0)
                foreach (Match m in BareNumber().Matches(source)) tokens.Add(m.Value);
            // Tokens come only from the first source that yields any, so positions stay comparable
            // across rows that use the same source.
            if (tokens.Count > 0) break;
        }
        return tokens;
    }

    /// <summary>행마다 다른 값을 가진 토큰이 가장 많은 위치(같으면 뒤 위치).
    /// 토큰을 가진 행이 하나뿐이면 그 행의 마지막 위치, 어느 위치도 값이
    /// 둘 이상으로 갈리지 않으면 -1.</summary>
    static int BestTokenPosition(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var rowsWithTokens = rows.Where(t => t.Count > 0).ToList();
        if (rowsWithTokens.Count == 0) return -1;
        // 행이 하나뿐이면 그 행 마지막 토큰.
        if (rowsWithTokens.Count == 1) return rowsWithTokens[0].Count - 1;

        var best = -1; var bestDistinct = 0;
        // With tokens (1732, 'Bidding') and (1733, 'Bidding'), position 0 has 2 distinct values
        // and position 1 has 1, so position 0 is chosen.
        for (var i = 0; i < rowsWithTokens.Max(t => t.Count); i++)
        {
            var distinct = rowsWithTokens.Where(t => i < t.Count).Select(t => t[i]).Distinct().Count();
            // Using >= means a tie goes to the later position.
            if (distinct >= bestDistinct) { best = i; bestDistinct = distinct; }
        }
        // If every position holds the same value on all rows, no token tells posts apart, and each
        // row falls back to the title hash.
        return bestDistinct > 1 ? best : -1;
    }

    /// <summary>행 텍스트의 첫 날짜(연-월-일, 구분자 - . /). 없으면 null.</summary>
    static string? FindDate(IElement row)
    {
        var m = DateText().Match(row.TextContent);
        return m.Success ? m.Value : null;
    }

    static string? Href(IElement link, string baseUrl)
    {
        var raw = link.GetAttribute("href");
        // Fragment and script links have no address to open, so the post gets a null link.
        if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith('#') || raw.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) return null;
        // new Uri throws if baseUrl is not an absolute URI, and results other than http or https
        // are dropped.
        return Uri.TryCreate(new Uri(baseUrl), raw, out var absolute)
            && absolute.Scheme is "https" or "http" ? absolute.AbsoluteUri : null;
    }

    static bool IsPagination(string title) => PageText().IsMatch(title);

    static string Clean(string text) => Spaces().Replace(text, " ").Trim();

    /// <summary>
    /// Only the first 60 characters are shown, and each digit becomes '#'.
    /// </summary>
    static string Masked(string value) => Digits().Replace(value.Length > 60 ? value[..60] : value, "#");

    static string Hash(string text)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        // 16 hex characters means the first 8 bytes of the SHA-256 digest.
        return Convert.ToHexString(bytes)[..16];
    }

    static IEnumerable<string> Sources(IElement row, IElement link)
    {
        // 링크 onclick -> 링크 href -> 행 onclick -> 링크와 행의 data- 속성 값.
        yield return link.GetAttribute("onclick") ?? "";
        yield return link.GetAttribute("href") ?? "";
        yield return row.GetAttribute("onclick") ?? "";
        // The data- values of link and row are joined with spaces into one source string, with the
        // link's values first.
        yield return string.Join(" ",
            link.Attributes.Concat(row.Attributes).Where(a => a.Name.StartsWith("data-", StringComparison.Ordinal)).Select(a => a.Value));
    }

    [GeneratedRegex(@"(?:nttId|nttSn|bbsId|seq|idx|no|id|sn)=([A-Za-z0-9_-]{2,})", RegexOptions.IgnoreCase)]
    private static partial Regex KeyValueId();
    [GeneratedRegex(@"['""]([A-Za-z0-9_-]*\d{3,}[A-Za-z0-9_-]*)['""]")]
    private static partial Regex QuotedId();
    [GeneratedRegex(@"\d{3,}")] private static partial Regex BareNumber();
    [GeneratedRegex(@"\d{4}[-./]\d{1,2}[-./]\d{1,2}")] private static partial Regex DateText();
    [GeneratedRegex(@"^(\d+|이전|다음|처음|마지막|[<>«»‹›]+)$")] private static partial Regex PageText();
    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();
    [GeneratedRegex(@"\d")] private static partial Regex Digits();
}
