using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LoginHelper.Core;

/// <summary>감시할 배지 하나. 이름과 선택자.</summary>
public sealed record BadgeWatch(string Name, string Selector);

/// <summary>사이트 공지 한 건.</summary>
public sealed record SiteNotice(string Id, string Title, string Body, string? Link);

/// <summary>
/// 이전 폴링 이후 새로 올라온 공지만 골라낸다. 그 중 처음 보이는 것만 알리며,
/// 이미 훑은 항목은 잊지 않는다(전체 교체 방식은 같은 항목이 돌아올 때마다 다시 울린다).
/// </summary>
public sealed class NotificationFeed
{
    private NotificationSettings _settings;
    private string _baseUrl;
    // 무한히 자라지 않도록 상한을 둔다.
    public const int MaxRemembered = 500;

    public NotificationFeed(NotificationSettings settings, string baseUrl)
    {
        _settings = settings;
        _baseUrl = baseUrl;
    }

    public bool Primed => _primed;
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();
    private bool _primed;

    /// <summary>
    /// 첫 갱신은 기존 항목을 받아들이기만 하고 표시하지 않아, 실행하자마자
    /// 밀려둔 공지가 쏟아지지 않게 한다.
    /// </summary>
    public IReadOnlyList<SiteNotice> Update(string json)
    {
        var all = Parse(json);
        var added = new List<SiteNotice>();
        foreach (var notice in all)
        {
            // Every id is recorded even on the first pass, so the first update sets the baseline
            // without reporting anything.
            var fresh = Remember(notice.Id);
            if (fresh && _primed) added.Add(notice);
        }
        // Primed after the first update even when no items were parsed, so every later update can
        // report new notices.
        _primed = true;
        return added;
    }

    /// <summary>저장된 마지막 확인 목록으로 훑은 자리를 복원한다. 다시 알리지 않는다.</summary>
    public void Seed(IEnumerable<string> ids)
    {
        foreach (var id in ids) Remember(id);
        // 기억한 항목이 하나라도 있어야 기준점이 선 것으로 본다.
        _primed = _seen.Count > 0;
    }

    /// <summary>이 앱이 이미 훑은 항목. 기준점으로 저장한다.</summary>
    public IReadOnlyList<string> SeenIds => _order.ToArray();

    private bool Remember(string id)
    {
        // A duplicate id is never re-queued, so each id holds one slot in the order queue.
        if (!_seen.Add(id)) return false;
        _order.Enqueue(id);
        while (_order.Count > MaxRemembered) _seen.Remove(_order.Dequeue());
        return true;
    }

    public IReadOnlyList<SiteNotice> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var items = Navigate(doc.RootElement, _settings.ItemsPath);
        // A missing path or a non-array value yields no notices. Update still primes on this
        // result.
        if (items is not { ValueKind: JsonValueKind.Array }) return Array.Empty<SiteNotice>();

        var result = new List<SiteNotice>();
        foreach (var element in items.Value.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object) continue;
            var id = Text(element, _settings.IdField);
            // Items without a usable id are skipped, since they cannot be told apart across polls.
            if (string.IsNullOrEmpty(id)) continue;
            var title = Text(element, _settings.TitleField) ?? "";
            var body = string.IsNullOrEmpty(_settings.BodyField) ? "" : Text(element, _settings.BodyField) ?? "";
            result.Add(new SiteNotice(id, Clean(title), Clean(body), Link(element, id)));
        }
        return result;
    }

    /// <summary>
    /// LinkField 값을 쓰고, 비어 있으면 LinkTemplate을 쓴다.
    /// 둘 다 비거나 주소를 만들 수 없으면 null.
    /// </summary>
    private string? Link(JsonElement element, string id)
    {
        string? raw = null;
        if (!string.IsNullOrEmpty(_settings.LinkField))
            raw = Text(element, _settings.LinkField);
        if (string.IsNullOrEmpty(raw) && !string.IsNullOrEmpty(_settings.LinkTemplate))
            raw = _settings.LinkTemplate.Replace("{id}", Uri.EscapeDataString(id));

        if (string.IsNullOrEmpty(raw)) return null;
        // Relative links resolve against the base URL. An absolute link is kept as it is.
        if (!Uri.TryCreate(new Uri(_baseUrl), raw, out var uri)) return null;
        return uri.AbsoluteUri;
    }

    /// <summary>점으로 구분한 경로(data.list)를 따라 내려간다. 없으면 null.</summary>
    internal static JsonElement? Navigate(JsonElement root, string path)
    {
        var node = root;
        if (string.IsNullOrWhiteSpace(path)) return node;
        foreach (var part in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            if (node.ValueKind != JsonValueKind.Object) return null;
            if (!node.TryGetProperty(part, out var next)) return null;
            node = next;
        }
        return node;
    }

    private static string? Text(JsonElement element, string? field)
    {
        if (string.IsNullOrEmpty(field)) return null;
        var v = Navigate(element, field);
        if (v is null) return null;
        return v.Value.ValueKind switch
        {
            JsonValueKind.String => v.Value.GetString(),
            JsonValueKind.Number => v.Value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
    }

    /// <summary>HTML 엔티티를 풀고 태그와 겹친 공백을 걷어낸다.</summary>
    public static string Clean(string text)
    {
        // Entities are decoded before tags are stripped, so an encoded "&lt;b&gt;" also gets
        // removed. Tags become spaces so words on either side do not merge.
        var stripped = Tags().Replace(WebUtility.HtmlDecode(text), " ");
        return Spaces().Replace(stripped, " ").Trim();
    }

    private static Regex Tags() => new("<[^>]+>");
    private static Regex Spaces() => new(@"\s+");
}

/// <summary>배지 표기에서 숫자를 읽고, 숫자가 커졌는지 판단한다.</summary>
public static class Badge
{
    /// <summary>"13", "99+" 같은 표기에서 숫자만 건진다. 비어 있으면 0, 숫자가 없으면 null.</summary>
    public static int? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        var m = Regex.Match(text, @"\d+");
        // Only the first run of digits counts: "99+" gives 99, "1,234" gives 1. A digit run too
        // large for int gives null.
        return m.Success && int.TryParse(m.Value, out var n) ? n : null;
    }

    public static bool Increased(int? before, int? after)
        => before is { } b && after is { } a && a > b;
}

/// <summary>
/// 같은 알림을 짧은 시간 안에 한 번만 띄우기 위해 둔다.
/// 제목과 본문이 같은지로만 거른다.
/// </summary>
public sealed class NoticeDeduper
{
    private readonly Dictionary<string, DateTimeOffset> _recent = new();
    private TimeSpan _window;

    public NoticeDeduper(TimeSpan window) => _window = window;

    /// <summary>true면 표시. 같은 제목+본문이 윈도우 안에 다시 오면 false.</summary>
    public bool ShouldShow(string title, string body, DateTimeOffset now)
    {
        // Stale entries are pruned first. An entry exactly at the window age is still kept,
        // because the comparison is strictly greater.
        foreach (var stale in _recent.Where(p => now - p.Value > _window).Select(p => p.Key).ToList())
            _recent.Remove(stale);

        // The separator keeps ("ab","c") and ("a","bc") from producing the same key.
        var key = title + "\u0001" + body;
        if (_recent.ContainsKey(key)) return false;
        _recent[key] = now;
        return true;
    }
}

/// <summary>
/// JSON 응답의 구조를 요약해, 찾는 경로가 틀렸을 때 눈으로 확인할 수 있게 한다.
/// </summary>
public static class JsonShape
{
    /// <summary>
    /// 키 구조만 남긴다. 객체는 키 25개까지, 배열은 첫 요소와 길이만 보인다.
    /// 로그인 사이트라 개인정보가 들어 있을 수 있어 값은 쓰지 않는다.
    /// </summary>
    public static string Describe(string json, int maxDepth = 4)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return Describe(doc.RootElement, maxDepth);
        }
        catch (JsonException)
        {
            // Invalid JSON returns a marker instead of throwing, so the diagnostic never fails.
            return "(JSON 아님)";
        }
    }

    private static string Describe(JsonElement element, int depth)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                if (depth <= 0) return "{…}";
                return "{" + string.Join(", ", element.EnumerateObject()
                    .Take(25)
                    .Select(p => p.Name + (p.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array
                        ? Describe(p.Value, depth - 1) : ""))) + "}";

            case JsonValueKind.Array:
                if (depth <= 0) return "[…]";
                return element.GetArrayLength() == 0
                    ? "[]"
                    : $"[{Describe(element[0], depth - 1)}]×{element.GetArrayLength()}";

            default:
                return "";
        }
    }
}
