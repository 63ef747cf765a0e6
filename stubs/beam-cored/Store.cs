// A stand-in for the core daemon `beam-cored`, which is not in this repo. This file keeps its
// state: one JSON file (state.json) in the data folder with the identity, the changed settings and
// the history.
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
public sealed class Store
{
    // Every setting with its default and its kind: s string, i integer, b bool; a trailing ? allows
    // null. Defaults are those of the client's BeamSettings.
    private static readonly (string Key, JsonNode? Default, string Kind)[] Table =
    [
        ("format", 1, "i"), ("device_name", "", "s"), ("listen_port", 47470, "i"), ("lan_visible", false, "b"),
        ("download_dir", null, "s?"), ("collision_rule", "rename", "s"), ("approval_window_secs", 60, "i"),
        ("lan_browse", null, "b?"), ("preserve_mtime", true, "b"), ("send_limit_bps", null, "i?"),
        ("receive_limit_bps", null, "i?"), ("max_parallel_transfers", 4, "i"), ("keep_partial_on_cancel", false, "b"),
        ("port_mapping_enabled", false, "b"), ("ask_before_receiving", true, "b"), ("auto_accept_trusted", false, "b"),
        ("auto_accept_text", false, "b"), ("open_folder_after_receive", false, "b"),
        ("auto_accept_max_bytes", 1073741824L, "i?"), ("auto_accept_budget_bytes", 5368709120L, "i?"),
        ("check_interval", "10m", "s"), ("queue_retention", "until_delivered", "s"), ("history_retention", "30d", "s"),
        ("history_text_excerpt", false, "b"), ("guest_resume_window_secs", 900, "i"),
        ("pairing_service_enabled", false, "b"), ("pairing_service_url", null, "s?"), ("reflector_address", null, "s?"),
        ("internet_reachable", false, "b"),
    ];

    // The words a setting may take, where the client names a fixed set.
    private static readonly Dictionary<string, string[]> Words = new()
    {
        ["collision_rule"] = ["rename", "skip", "overwrite"],
        ["queue_retention"] = ["until_delivered", "24h", "7d", "30d"],
        ["history_retention"] = ["off", "7d", "30d", "90d", "forever"],
    };

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly string _file;
    private readonly JsonObject _root;

    private Store(string file, JsonObject root)
    {
        _file = file;
        _root = root;
    }

    /// <summary>True when this start found no identity and made one.</summary>
    public bool Created { get; private set; }

    private JsonObject Identity => (JsonObject)_root["identity"]!;
    public string DeviceId => Identity["device_id"]!.GetValue<string>();
    public string Fingerprint => Identity["fingerprint"]!.GetValue<string>();
    public string ShortId => Identity["short_id"]!.GetValue<string>();
    private JsonObject Stored => (JsonObject)_root["settings"]!;
    public JsonArray History => (JsonArray)_root["history"]!;

    /// <summary>Reads the state file, making the folder and the file when they are missing.</summary>
    public static Store Open(string dataDir)
    {
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(dataDir);
        else Directory.CreateDirectory(dataDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var file = Path.Combine(dataDir, "state.json");
        var root = File.Exists(file)
            ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? throw new JsonException("state.json is not an object")
            : new JsonObject();
        if (root["settings"] is not JsonObject) root["settings"] = new JsonObject();
        if (root["history"] is not JsonArray) root["history"] = new JsonArray();
        var store = new Store(file, root);
        if (root["identity"] is not JsonObject)
        {
            store.Created = true;
            store.NewIdentity();
        }
        store.Save();
        return store;
    }

    /// <summary>Makes a new device id, fingerprint and short id at random, replacing the old ones.</summary>
    public void NewIdentity()
    {
        var seed = RandomNumberGenerator.GetBytes(32);
        var hash = Convert.ToHexString(SHA256.HashData(seed));
        _root["identity"] = new JsonObject
        {
            ["device_id"] = Convert.ToHexStringLower(seed[..20]),
            ["fingerprint"] = string.Join("-", hash[..32].Chunk(4).Select(c => new string(c))),
            ["short_id"] = Convert.ToHexString(seed[20..23]),
            ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };
        Save();
    }

    /// <summary>Writes the whole state through a temporary file, so a crash never leaves half a file.</summary>
    public void Save()
    {
        var temp = _file + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var writer = new StreamWriter(temp, options)) writer.Write(_root.ToJsonString(Indented));
        File.Move(temp, _file, overwrite: true);
    }

    /// <summary>The whole settings object: the stored values over the defaults.</summary>
    public JsonObject Settings()
    {
        var o = new JsonObject();
        foreach (var (key, def, _) in Table)
            o[key] = (Stored.TryGetPropertyValue(key, out var v) ? v : def)?.DeepClone();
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
            var entry = Table.FirstOrDefault(t => t.Key == key);
            if (entry.Key == null || key == "format") throw new Fail("invalid_request", $"\"{key}\" is not a setting");
            var kind = value?.GetValueKind() ?? JsonValueKind.Null;
            var fits = entry.Kind[0] switch
            {
                's' => kind == JsonValueKind.String,
                'b' => kind is JsonValueKind.True or JsonValueKind.False,
                _ => kind == JsonValueKind.Number && value!.AsValue().TryGetValue<long>(out var n) && n >= 0
                    && (key != "listen_port" || n is > 0 and <= 65535),
            };
            if (!fits && !(kind == JsonValueKind.Null && entry.Kind.EndsWith('?')))
                throw new Fail("invalid_request", $"\"{key}\" has a value of the wrong kind");
            if (Words.TryGetValue(key, out var words) && !words.Contains(value!.GetValue<string>()))
                throw new Fail("invalid_request", $"\"{key}\" must be one of {string.Join(", ", words)}");
        }
        foreach (var (key, value) in change) Stored[key] = value?.DeepClone();
        Save();
    }
}
