using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace RalteRex.Remote.Crypto;

/// <summary>A paired device, as stored in the JSON file.</summary>
public sealed record PairedDevice(Guid Id, string Name, byte[] PublicKey, DateTime PairedAt, DateTime? LastSeen,
                                  Push.PushSubscription? Push = null);

/// <summary>Paired devices, in a JSON file.</summary>
public sealed class RemoteDeviceStore
{
    private readonly string _path;
    private readonly Lock _lock = new();
    /// <summary>
    /// Reads and writes go through _lock; All hands out a copy so callers never iterate the live
    /// list.
    /// </summary>
    private List<PairedDevice> _devices;

    /// <summary>Raised after any change. Marshalled to the UI thread by the host, not here -
    /// this class has no opinion.</summary>
    public event Action? Changed;
    /// <summary>Fired after a device has actually gone. Carries what it was, because by the
    /// time a handler asks <see cref="All"/> it's gone.</summary>
    public event Action<PairedDevice>? Removed;

    public RemoteDeviceStore(string path)
    {
        _path = path;
        // A file containing JSON null loads as an empty list; malformed JSON throws from the
        // constructor.
        _devices = File.Exists(path)
            ? System.Text.Json.JsonSerializer.Deserialize<List<PairedDevice>>(File.ReadAllText(path)) ?? []
            : [];
    }

    public IReadOnlyList<PairedDevice> All { get { using (_lock.EnterScope()) return [.. _devices]; } }

    public PairedDevice Add(string name, byte[] publicKey)
    {
        PairedDevice added;
        using (_lock.EnterScope())
        {
            // Re-pairing the same phone key: replace, don't accumulate.
            _devices.RemoveAll(d => CryptographicOperations.FixedTimeEquals(d.PublicKey, publicKey));
            // A re-paired phone gets a new Id, so anything keyed by the old Id no longer finds it.
            added = new(Guid.NewGuid(), name, publicKey, DateTime.Now, null);
            _devices.Add(added);
            // Events are raised after the lock is released so handlers can call back into the
            // store without deadlocking.
            Save();
        }
        Changed?.Invoke();
        return added;
    }

    public void Remove(Guid id)
    {
        PairedDevice removed;
        using (_lock.EnterScope())
        {
            var hit = _devices.FirstOrDefault(d => d.Id == id);
            // An unknown id returns before Save and raises neither event.
            if (hit is null) return;
            _devices.Remove(hit);
            Save();
            removed = hit;
        }
        Removed?.Invoke(removed);
        Changed?.Invoke();
    }

    public void Touch(Guid id)
    {
        using (_lock.EnterScope())
        {
            var i = _devices.FindIndex(d => d.Id == id);
            if (i < 0) return;
            // Records are immutable, so the entry is replaced with a copy.
            _devices[i] = _devices[i] with { LastSeen = DateTime.Now };
            Save();
        }
        Changed?.Invoke();
    }

    public void SetPush(Guid id, Push.PushSubscription? push)
    {
        using (_lock.EnterScope())
        {
            var i = _devices.FindIndex(d => d.Id == id);
            if (i < 0) return;
            var cur = _devices[i].Push;
            // Value equality, not reference: this is called on every AUTH.
            if (cur == push || cur is not null && push is not null
                && cur.Endpoint == push.Endpoint && cur.P256dh.AsSpan().SequenceEqual(push.P256dh) && cur.Auth.AsSpan().SequenceEqual(push.Auth))
                return;
            _devices[i] = _devices[i] with { Push = push };
            Save();
        }
        Changed?.Invoke();
    }

    public bool Contains(Guid id) { using (_lock.EnterScope()) return _devices.Any(d => d.Id == id); }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // Runs under the caller's lock, so two saves never race on the same temp file.
        var tmp = _path + ".tmp";          // temp + rename: no half-written file on a crash
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(_devices, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, _path, overwrite: true);
    }
}
