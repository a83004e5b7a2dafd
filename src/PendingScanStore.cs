using System.Text.Json;
using ScanRepeater.Sender.Protocol;

namespace ScanRepeater.Sender;

/// <summary>
/// Holds scans not yet sent, backed by a JSON file under local app data. All list access goes
/// through _sync, and every change is written to disk before the lock is released.
/// </summary>
internal sealed class PendingScanStore
{
    private readonly string _path;
    private List<WireMessage> _items;
    private readonly object _sync = new();

    public PendingScanStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenreVik", "Scan Repeater");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "sender-pending.json");
        _items = LoadInternal();
    }

    public IReadOnlyList<WireMessage> Snapshot()
    {
        // Hands out copies so callers cannot change the stored entries.
        lock (_sync) return _items.Select(Clone).ToArray();
    }

    public void Add(WireMessage message)
    {
        lock (_sync)
        {
            // Ids match case-insensitively. A duplicate is dropped without rewriting the file.
            if (_items.Any(x => string.Equals(x.Id, message.Id, StringComparison.OrdinalIgnoreCase))) return;
            _items.Add(Clone(message));
            SaveInternal();
        }
    }

    public void Remove(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        lock (_sync)
        {
            var removed = _items.RemoveAll(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (removed > 0) SaveInternal();
        }
    }

    public int Clear()
    {
        lock (_sync)
        {
            var count = _items.Count;
            if (count == 0) return 0;
            _items.Clear();
            SaveInternal();
            return count;
        }
    }

    private List<WireMessage> LoadInternal()
    {
        // A missing, unreadable or malformed file gives an empty queue rather than failing
        // construction; the next save overwrites it.
        try
        {
            if (!File.Exists(_path)) return new();
            var json = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<List<WireMessage>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        }
        catch { return new(); }
    }

    private void SaveInternal()
    {
        // Writing to a temp file and then replacing means an interrupted write leaves the previous
        // file whole.
        var tmp = _path + ".tmp";
        var json = JsonSerializer.Serialize(_items, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(tmp, json);
        File.Move(tmp, _path, true);
    }

    private static WireMessage Clone(WireMessage m) => new()
    {
        Type = m.Type,
        Id = m.Id,
        Role = m.Role,
        ClientId = m.ClientId,
        Name = m.Name,
        Channel = m.Channel,
        Value = m.Value,
        Suffix = m.Suffix,
        Source = m.Source,
        Timestamp = m.Timestamp
    };
}
