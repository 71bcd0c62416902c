namespace LoginHelper.Core;

/// <summary>
/// 이미 본 글의 기억. 채우기(Seed)와 감시(Fresh)는 분리되어 있다.
///
/// 처음 한 번은 기준선을 채우기만 하고 알리지 않는다.
///
/// 기억은 최근 <c>capacity</c>개(기본 500)로 상한을 두고, 넘치면 오래된 것부터 버린다(FIFO).
/// </summary>
public sealed class SeenSet
{
    /// <summary>
    /// _seen answers membership and _order holds insertion order for eviction, so every id must be
    /// in both.
    /// </summary>
    private readonly HashSet<string> _seen = [];
    private readonly Queue<string> _order = [];
    private int capacity;   // 기본 500

    public SeenSet(int capacity = 500)
    {
        this.capacity = capacity;
    }

    /// <summary>기준선을 한 번 채웠는지. 첫 목록이 비어 있으면
    /// false가 유지되어 다음 새로고침을 기준선으로 한다.</summary>
    public bool Primed { get; private set; }

    /// <summary>첫 목록 기준선 채우기. 알림은 보내지 않는다.</summary>
    public void Seed(IEnumerable<string> ids)
    {
        foreach (var id in ids) Add(id);
        // Seeding with an empty list leaves Primed false, so the next Fresh becomes the baseline.
        Primed = _seen.Count > 0;
    }

    /// <summary>새로고침으로 받은 목록의 새 글만 돌려주고 기억에 추가한다.
    /// 기준선이 아직 없었으면 기억에만 넣고 빈 목록을 돌려준다.</summary>
    public IReadOnlyList<T> Fresh<T>(IEnumerable<T> items, Func<T, string> id)
    {
        // Items are added to memory even when not primed, so the first refresh sets the baseline
        // without alerting.
        var fresh = items.Where(i => Add(id(i))).ToList();
        var wasPrimed = Primed;
        Primed = true;
        return wasPrimed ? fresh : [];
    }

    /// <summary>진단용: 기억에 넣은 id(오래된 것부터).</summary>
    public IReadOnlyList<string> Ids => _order.ToArray();

    /// <summary>기억에 넣는다. 이미 있으면 false. 상한 초과분은 오래된 것부터 버린다.</summary>
    private bool Add(string id)
    {
        if (!_seen.Add(id)) return false;
        _order.Enqueue(id);
        while (_order.Count > capacity) _seen.Remove(_order.Dequeue());
        return true;
    }
}
