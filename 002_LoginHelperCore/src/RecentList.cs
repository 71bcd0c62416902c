namespace LoginHelper.Core;

/// <summary>최근 목록: 앞에 붙이고 capacity 만 남긴다. 스레드 안전.</summary>
/// <remarks>Add/Snapshot/Clear 를 잠금 하나로 묶는다. 스냅숏은 복사본이라 잠금 밖에서 오래 잡고 있어도 안전하다.</remarks>
public sealed class RecentList<T>
{
    private int capacity;
    private readonly LinkedList<T> _items;
    private readonly Lock _lock;

    public RecentList(int capacity)
    {
        this.capacity = capacity;
        _items = new();
        _lock = new();
    }

    public void Add(T item)
    {
        lock (_lock)
        {
            _items.AddFirst(item);
            // A while loop rather than a single removal, so a capacity of zero or less leaves the
            // list empty after every Add.
            while (_items.Count > capacity)
                _items.RemoveLast();
        }
    }

    public IReadOnlyList<T> Snapshot()
    {
        // The copy is taken under the lock, so callers may enumerate it while other threads keep
        // adding.
        lock (_lock)
            return [.. _items];
    }

    public void Clear()
    {
        lock (_lock) _items.Clear();
    }
}
