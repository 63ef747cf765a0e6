// A stand-in for the core daemon `beam-cored`, which is not in this repo. This file keeps its state:
// one JSON file (state.json) in the data folder with the identity, the changed settings and the history.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BeamCored;

/// <summary>A request that fails with a wire error code.</summary>
public sealed class Fail(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>The state kept in the data folder; every change is written at once.</summary>
public sealed class Store(string file, JsonObject root)
{
    // Every setting with the client's default (BeamSettings) and its kind: s string, i whole number
    // (not negative), b bool; a trailing ? allows null.
    private static readonly (string Key, JsonNode? Default, string Kind)[] Table =
    [
        ("format", 1, "i"), ("device_name", null, "s?"), ("listen_port", 47470, "i"), ("lan_visible", false, "b"),
        ("download_dir", null, "s?"), ("collision_rule", "rename", "s"), ("approval_window_secs", 60, "i"),
        ("lan_browse", null, "b?"), ("preserve_mtime", true, "b"), ("send_limit_bps", null, "i?"), ("receive_limit_bps", null, "i?"),
        ("max_parallel_transfers", 4, "i"), ("keep_partial_on_cancel", false, "b"), ("port_mapping_enabled", false, "b"),
        ("ask_before_receiving", true, "b"), ("auto_accept_trusted", false, "b"), ("auto_accept_text", false, "b"),
        ("open_folder_after_receive", false, "b"), ("auto_accept_max_bytes", 1073741824L, "i?"),
        ("auto_accept_budget_bytes", 5368709120L, "i?"), ("check_interval", "10m", "s"), ("queue_retention", "until_delivered", "s"),
        ("history_retention", "30d", "s"), ("history_text_excerpt", false, "b"), ("guest_resume_window_secs", 900, "i"),
        ("pairing_service_enabled", false, "b"), ("pairing_service_url", null, "s?"), ("reflector_address", null, "s?"),
        ("internet_reachable", false, "b"),
    ];

    // The words a setting may take, where the client names a fixed set.
    private static readonly Dictionary<string, string[]> Words = new()
    {
        ["collision_rule"] = ["rename", "skip", "overwrite"], ["queue_retention"] = ["until_delivered", "24h", "7d", "30d"],
        ["history_retention"] = ["off", "7d", "30d", "90d", "forever"],
    };

    /// <summary>True when this start found no identity and made one.</summary>
    public bool Created { get; private set; }
    public string DeviceId => Identity("device_id");
    public string Fingerprint => Identity("fingerprint");
    public string ShortId => Identity("short_id");
    public JsonArray History => (JsonArray)root["history"]!;
    private JsonObject Stored => (JsonObject)root["settings"]!;
    private string Identity(string key) => root["identity"]![key]!.GetValue<string>();

    /// <summary>Reads the state file, making the folder (user only) and the file when they are missing.</summary>
    public static Store Open(string dataDir)
    {
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(dataDir);
        else Directory.CreateDirectory(dataDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var file = Path.Combine(dataDir, "state.json");
        var root = !File.Exists(file) ? new JsonObject()
            : JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? throw new JsonException("state.json holds no object");
        if (root["settings"] is not JsonObject) root["settings"] = new JsonObject();
        if (root["history"] is not JsonArray) root["history"] = new JsonArray();
        var store = new Store(file, root) { Created = root["identity"] is not JsonObject };
        if (store.Created) store.NewIdentity();
        store.Save();
        return store;
    }

    /// <summary>Makes a new device id, fingerprint and short id at random, replacing the old ones.</summary>
    public void NewIdentity()
    {
        var seed = RandomNumberGenerator.GetBytes(32);
        var hash = Convert.ToHexString(SHA256.HashData(seed));
        root["identity"] = new JsonObject
        {
            ["device_id"] = Convert.ToHexStringLower(seed[..20]), ["fingerprint"] = string.Join("-", hash[..32].Chunk(4).Select(c => new string(c))),
            ["short_id"] = Convert.ToHexString(seed[20..23]), ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };
        Save();
    }

    /// <summary>Writes the whole state through a temporary file (user only), so a crash never leaves half a file.</summary>
    public void Save()
    {
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var writer = new StreamWriter(file + ".tmp", options)) writer.Write(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(file + ".tmp", file, overwrite: true);
    }

    /// <summary>The whole settings object: the stored values over the defaults.</summary>
    public JsonObject Settings()
    {
        var o = new JsonObject();
        foreach (var (key, def, _) in Table) o[key] = (Stored.TryGetPropertyValue(key, out var v) ? v : def)?.DeepClone();
        return o;
    }

    public string? Text(string key) => Settings()[key]?.GetValue<string>();
    public bool Flag(string key) => Settings()[key]?.GetValue<bool>() ?? false;
    public bool? MaybeFlag(string key) => Settings()[key]?.GetValue<bool>();
    public int Number(string key) => Settings()[key]?.GetValue<int>() ?? 0;

    /// <summary>Checks every changed key first, then merges them all and saves.</summary>
    public void Merge(JsonObject change)
    {
        foreach (var (key, value) in change)
        {
            var kind = Table.FirstOrDefault(t => t.Key == key && key != "format").Kind ?? throw new Fail("invalid_request", $"\"{key}\" is not a setting");
            var fits = (value?.GetValueKind() ?? JsonValueKind.Null, kind[0]) switch
            {
                (JsonValueKind.Null, _) => kind.EndsWith('?'),
                (JsonValueKind.String, 's') => !Words.TryGetValue(key, out var words) || words.Contains(value!.GetValue<string>()),
                (JsonValueKind.True or JsonValueKind.False, 'b') => true,
                (JsonValueKind.Number, 'i') => value!.AsValue().TryGetValue<long>(out var n) && n >= 0 && (key != "listen_port" || n is > 0 and <= 65535),
                _ => false,
            };
            if (!fits) throw new Fail("invalid_request", $"\"{key}\" cannot be {value?.ToJsonString() ?? "null"}"
                + (Words.TryGetValue(key, out var allowed) ? $": it is one of {string.Join(", ", allowed)}" : ""));
        }
        foreach (var (key, value) in change) Stored[key] = value?.DeepClone();
        Save();
    }
}
