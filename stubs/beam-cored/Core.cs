// A stand-in for the core daemon `beam-cored`, which is not in this repo. This file answers the
// requests the client sends. There is no network and there are no peers: lists are empty, a device,
// transfer or session id is never known, and pairing finds nobody on the other side.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BeamCored;

public sealed partial class Core(Store store, Wire wire, string keyStore, string? bind)
{
    private const string NoNetwork = "this stand-in core has no network";
    private const string CodeAlphabet = "ACDEFHJKLMNPQRTUVWXY3479";
    private const string CodeLink = "brivatia:pair#";
    private const int CodeSeconds = 60;
    private const int TextMaxBytes = 262_144;

    private readonly Lock _gate = new();
    // Messages to send after the current reply, and whether to exit after them.
    private readonly List<JsonObject> _after = [];
    private bool _exitAfter;
    // The pairing window (open_pairing, invitations) and the one active pairing code; neither
    // outlives the process.
    private DateTime? _pairingUntil;
    private int _windowVersion;
    private (string PairingId, string Code, DateTime Until)? _code;

    [GeneratedRegex(@"https?://\S+", RegexOptions.IgnoreCase)]
    private static partial Regex Url();

    public static JsonObject Error(string code, string message) => new() { ["code"] = code, ["message"] = message };

    /// <summary>Exits 0 once no request is half answered.</summary>
    public void Exit()
    {
        lock (_gate) Environment.Exit(0);
    }

    /// <summary>Answers one request line, then sends what it caused.</summary>
    public void Handle(string line)
    {
        JsonObject? req = null;
        try { req = JsonNode.Parse(line) as JsonObject; }
        catch (JsonException) { }
        if (req == null || Text(req, "t") != "req" || req["id"] is not JsonValue idValue || !idValue.TryGetValue<long>(out var id))
        {
            Console.Error.WriteLine("ignored a line that is not a request: " + line);
            return;
        }
        var method = Text(req, "method") ?? "";
        lock (_gate)
        {
            var reply = new JsonObject { ["t"] = "res", ["id"] = id };
            try
            {
                var result = Answer(method, req["params"] as JsonObject ?? new JsonObject());
                wire.Send(reply.With("ok", true).With("result", result));
            }
            catch (Exception e)
            {
                // A failed request changes nothing, so it has nothing to announce.
                _after.Clear();
                _exitAfter = false;
                if (e is not Fail) Console.Error.WriteLine(method + " failed: " + e);
                wire.Send(reply.With("ok", false).With("error", e switch
                {
                    Fail f => Error(f.Code, f.Message),
                    IOException or UnauthorizedAccessException => Error("io", e.Message),
                    _ => Error("internal", e.Message),
                }));
            }
            Flush();
            if (_exitAfter) Environment.Exit(0);
        }
    }

    private JsonObject Answer(string method, JsonObject p) => method switch
    {
        "get_status" => Status(),
        "get_activity" => Zeros("sending", "receiving", "offers_waiting", "pairings_waiting", "queued", "needs_attention",
            "active_sending", "active_receiving", "guest_sessions").With("state", "idle").With("keep_awake", false),
        "get_crypto_info" => new JsonObject
        {
            ["tls"] = "none (" + NoNetwork + ")", ["identity_keys"] = "none (the identity is random, without keys)",
            ["cipher_suites"] = new JsonArray(), ["key_exchange_groups"] = new JsonArray(), ["hash"] = "sha256",
        },
        "get_diagnostics" => Diagnostics(Bool(p, "ask_reflector") == true),
        "get_port_mapping" => PortMapping(),
        "network_changed" => new JsonObject(),
        "prepare_quit" => Zeros("queued", "offers_waiting", "guest_sessions").With("would_interrupt", false)
            .With("active_transfers", new JsonArray()).With("queue_persisted", false),
        "shutdown" => Quit(new JsonObject()),
        "reset_identity" => ResetIdentity(p),
        "get_settings" => store.Settings(),
        "update_settings" => UpdateSettings(p),
        "list_devices" or "list_nearby" => new JsonObject { ["devices"] = new JsonArray() },
        "list_transfers" => new JsonObject { ["transfers"] = new JsonArray() },
        "list_queue" => new JsonObject { ["jobs"] = new JsonArray() },
        "list_connections" => new JsonObject { ["connections"] = new JsonArray() },
        "list_guests" => new JsonObject { ["sessions"] = new JsonArray() },
        "clear_finished_transfers" => Zeros("removed"),
        "rename_device" or "revoke_device" or "set_device_require_approval" or "set_device_addresses"
            or "add_device_addresses" or "remove_device_address" or "set_device_receive_policy"
            or "set_device_receive_dir" or "check_device" or "repair_device" or "connect_now" or "cancel_connect"
            => throw UnknownDevice(Need(p, "device_id")),
        "send" or "send_text" => throw UnknownDevice(Recipients(p, method == "send_text")),
        "preview_text" => PreviewText(Need(p, "text")),
        "respond_offer" or "cancel_transfer" or "pause_transfer" or "resume_transfer" or "retry_transfer"
            or "remove_transfer" or "get_text" or "save_text"
            => throw new Fail("not_found", $"no transfer has the id {Need(p, "transfer_id")}"),
        "create_connection_details" => new JsonObject { ["details"] = "beamc1." + Base64Url(Card(Addresses(p))) },
        "apply_connection_details" => throw new Fail("not_trusted", "pair with this device first: connection details only add "
            + $"addresses to a trusted device, and {Text(Card(Need(p, "details"), "beamc1.", "connection details"), "k")} is none"),
        "open_pairing" => new JsonObject { ["seconds"] = OpenWindow(Int(p, "seconds") ?? 60) },
        "close_pairing" => ClosePairing(),
        "create_invitation" => CreateInvitation(p),
        "pair_with_invitation" => throw Unreachable(Texts(Card(Need(p, "invitation"), "beam1.", "invitation"), "a") ?? []),
        "pair_with_nearby" => throw new Fail("not_found", $"no device nearby has the short id {Need(p, "short_id")}"),
        "pair_with_address" => throw Unreachable(Addresses(p) is { Count: > 0 } a ? a : throw Invalid("addresses are required")),
        "pair_with_code" => throw NoPeer(CheckCode(Need(p, "code"))),
        "create_pairing_code" => CreatePairingCode(),
        "get_pairing_code" => GetPairingCode(),
        "cancel_pairing_code" => CancelCode("the code was withdrawn"),
        "approve_pairing" or "confirm_pairing" => throw new Fail("not_found", $"no device asks to pair under {Need(p, "pairing_id")}"),
        "cancel_pairing" => _code?.PairingId == Need(p, "pairing_id")
            ? CancelCode("the pairing was cancelled") : throw new Fail("not_found", $"no pairing has the id {Need(p, "pairing_id")}"),
        "list_history" => ListHistory(p),
        "remove_history_entry" => RemoveHistoryEntry(Need(p, "entry_id")),
        "clear_history" => ClearHistory(),
        "retry_history_entry" => throw UnknownDevice(Text(HistoryEntry(Need(p, "entry_id")), "device_id") ?? ""),
        "create_guest_invitation" => CreateGuestInvitation(p),
        "join_guest" => JoinGuest(p),
        "guest_send" or "end_guest_session" or "resume_guest_session"
            => throw new Fail("not_found", $"no guest session has the id {Need(p, "session_id")}"),
        _ => throw Invalid($"unknown method \"{method}\""),
    };

    public JsonObject Status()
    {
        var visible = store.Flag("lan_visible");
        var browse = store.MaybeFlag("lan_browse") ?? visible;
        return new JsonObject
        {
            ["core_version"] = (typeof(Core).Assembly.GetName().Version?.ToString(3) ?? "0.0.0") + "-stand-in",
            ["protocol_version"] = 1, ["device_id"] = store.DeviceId, ["fingerprint"] = store.Fingerprint,
            ["short_id"] = store.ShortId, ["device_name"] = DeviceName(),
            ["os"] = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
            ["key_store"] = keyStore, ["listen_port"] = store.Number("listen_port"), ["listen_addresses"] = new JsonArray(),
            ["lan_visible"] = visible, ["discovery_active"] = false, ["lan_browse"] = browse,
            ["discovery_announcing"] = false, ["discovery_browsing"] = false,
            ["discovery_error"] = visible || browse ? NoNetwork : null,
            ["pairing_open_secs"] = _pairingUntil is { } until ? SecondsTo(until) : null,
            ["internet_reachable"] = store.Flag("internet_reachable"),
        };
    }

    private JsonObject PortMapping()
    {
        var enabled = store.Flag("port_mapping_enabled");
        var o = new JsonObject { ["state"] = enabled ? "unsupported" : "off", ["enabled"] = enabled, ["internal_port"] = store.Number("listen_port") };
        if (enabled) o["last_error"] = Error("not_supported", NoNetwork);
        return o;
    }

    private JsonObject Diagnostics(bool askReflector)
    {
        var status = Status();
        var service = store.Flag("pairing_service_enabled");
        var serviceUrl = store.Text("pairing_service_url") != null;
        var reflector = store.Text("reflector_address") != null;
        return new JsonObject
        {
            ["generated_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["listening"] = new JsonObject
            {
                ["bound"] = false, ["address"] = bind, ["port"] = store.Number("listen_port"),
                ["all_interfaces"] = bind == null, ["configured_port"] = store.Number("listen_port"),
            },
            ["interfaces"] = new JsonArray(),
            ["routes"] = new JsonObject(),
            ["mdns"] = Zeros("nearby").With("visible", status["lan_visible"]!.DeepClone()).With("browse", status["lan_browse"]!.DeepClone())
                .With("announcing", false).With("browsing", false).With("error", status["discovery_error"]?.DeepClone()),
            ["pairing_service"] = Zeros("kept_connections").With("state", !service ? "off" : serviceUrl ? "unavailable" : "no_address")
                .With("enabled", service).With("address_set", serviceUrl).With("internet_reachable", store.Flag("internet_reachable"))
                .With("reflector_set", reflector).With("code_active", _code != null),
            ["reflector"] = new JsonObject { ["state"] = !reflector ? "not_configured" : askReflector ? "no_answer" : "not_asked" },
            ["incoming"] = Zeros("attempts", "authenticated", "trusted"),
            ["devices"] = new JsonArray(),
            ["port_mapping"] = PortMapping(),
            ["reasons"] = new JsonArray(),
        };
    }

    private JsonObject Quit(JsonObject result)
    {
        _exitAfter = true;
        return result;
    }

    private JsonObject ResetIdentity(JsonObject p)
    {
        if (Text(p, "confirm") != "reset_identity") throw Invalid("confirm must be \"reset_identity\"");
        var old = store.DeviceId;
        // There are no trusted devices, so keep_devices has nothing to keep or drop.
        store.NewIdentity();
        return Quit(new JsonObject
        {
            ["old_device_id"] = old, ["device_id"] = store.DeviceId, ["fingerprint"] = store.Fingerprint,
            ["key_store"] = keyStore, ["kept_devices"] = Bool(p, "keep_devices") == true, ["restart_required"] = true,
        });
    }

    private JsonObject UpdateSettings(JsonObject p)
    {
        var before = Status().ToJsonString();
        var change = (JsonObject)p.DeepClone();
        var confirmed = Bool(change, "history_clear_confirmed") == true;
        change.Remove("history_clear_confirmed");
        var historyOff = Text(change, "history_retention") == "off" && store.Text("history_retention") != "off" && store.History.Count > 0;
        if (historyOff && !confirmed) throw Invalid("switching the history off deletes it: send history_clear_confirmed");
        store.Merge(change);
        if (historyOff) ClearHistory();
        if (Status() is var after && after.ToJsonString() != before) Event("status_changed", after);
        return store.Settings();
    }

    private string DeviceName() => store.Text("device_name") is { Length: > 0 } name ? name : Environment.MachineName;

    /// <summary>Checks a send or send_text and returns its first recipient.</summary>
    private static string Recipients(JsonObject p, bool text)
    {
        var to = Texts(p, "device_ids") is { Count: > 0 } ids ? ids[0]
            : Text(p, "device_id") is { Length: > 0 } one ? one : throw Invalid("device_id or device_ids is required");
        if (!text && Texts(p, "paths") is not { Count: > 0 }) throw Invalid("paths are required");
        if (text && Need(p, "text").Length == 0) throw Invalid("the text is empty");
        if (text && Encoding.UTF8.GetByteCount(Need(p, "text")) > TextMaxBytes)
            throw new Fail("too_large", $"the text is larger than {TextMaxBytes} bytes");
        return to;
    }

    private static JsonObject PreviewText(string text)
    {
        var clean = new string([.. text.Where(ch => !char.IsControl(ch) || ch is '\n' or '\r' or '\t')]);
        var bytes = Encoding.UTF8.GetByteCount(clean);
        var urls = Url().Matches(clean).Select(m => m.Value).ToArray();
        return new JsonObject
        {
            ["bytes"] = bytes, ["characters"] = new StringInfo(clean).LengthInTextElements,
            ["lines"] = clean.Length == 0 ? 0 : clean.TrimEnd('\n').Split('\n').Length,
            ["content"] = urls.Length == 1 && urls[0] == clean.Trim() ? "link" : "text", ["urls"] = Array(urls),
            ["limit_bytes"] = TextMaxBytes, ["too_large"] = bytes > TextMaxBytes,
            ["removed_control_characters"] = text.Length - clean.Length,
        };
    }

    /// <summary>Opens the pairing window for 10 to 600 seconds; it closes by itself when they are up.</summary>
    private int OpenWindow(int seconds)
    {
        seconds = Math.Clamp(seconds, 10, 600);
        _pairingUntil = DateTime.UtcNow.AddSeconds(seconds);
        var version = ++_windowVersion;
        Event("status_changed", Status());
        Later(seconds * 1000, () =>
        {
            if (_windowVersion != version) return;
            _pairingUntil = null;
            Event("status_changed", Status());
        });
        return seconds;
    }

    private JsonObject ClosePairing()
    {
        var wasOpen = _pairingUntil != null;
        _pairingUntil = null;
        _windowVersion++;
        if (wasOpen) Event("status_changed", Status());
        return new JsonObject();
    }

    /// <summary>What an invitation or connection details say about this computer.</summary>
    private JsonObject Card(List<string>? addresses) =>
        new() { ["k"] = store.DeviceId, ["n"] = DeviceName(), ["a"] = Array(addresses ?? []) };

    /// <summary>The card in another computer's invitation, guest invitation or connection details.</summary>
    private JsonObject Card(string text, string prefix, string what)
    {
        var compact = new string([.. text.Where(ch => !char.IsWhiteSpace(ch))]);
        if (!compact.StartsWith(prefix, StringComparison.Ordinal)) throw Invalid($"this is not {what} text (that starts with {prefix})");
        var card = FromBase64Url(compact[prefix.Length..].Split('.')[0]) ?? throw Invalid($"the {what} text is damaged");
        if (Text(card, "k") == store.DeviceId) throw Invalid($"this is this computer's own {what} text");
        if (Long(card, "e") < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new Fail("expired", $"the {what} has expired");
        return card;
    }

    private JsonObject CreateInvitation(JsonObject p)
    {
        var card = Card(Addresses(p));
        var seconds = OpenWindow(Int(p, "seconds") ?? 600);
        card["e"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + seconds;
        card["s"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var check = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(card.ToJsonString()))[..4]);
        return new JsonObject { ["invitation"] = "beam1." + Base64Url(card) + "." + check, ["seconds"] = seconds };
    }

    /// <summary>The 8 characters of a code as typed, with its link prefix, dashes, spaces and case dropped.</summary>
    private static string CheckCode(string code)
    {
        var text = code.Trim();
        if (text.StartsWith(CodeLink, StringComparison.OrdinalIgnoreCase)) text = text[CodeLink.Length..];
        var compact = new string([.. text.Where(char.IsAsciiLetterOrDigit)]).ToUpperInvariant();
        return compact.Length == 8 ? compact : throw new Fail("invalid_code", "a pairing code has 8 letters and digits");
    }

    private JsonObject CreatePairingCode()
    {
        CancelCode("a new code replaced this one");
        var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        var code = new string([.. Enumerable.Range(0, 8).Select(_ => CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)])]);
        _code = (id, code, DateTime.UtcNow.AddSeconds(CodeSeconds));
        // The code follows the reply on the event stream, as the client expects.
        Later(200, () =>
        {
            if (_code is not { } c || c.PairingId != id) return;
            Event("pairing_code", new JsonObject
            {
                ["pairing_id"] = id, ["code"] = code, ["code_display"] = code[..4] + "-" + code[4..],
                ["link"] = CodeLink + code, ["seconds"] = SecondsTo(c.Until),
            });
        });
        Later(CodeSeconds * 1000, () =>
        {
            if (_code?.PairingId != id) return;
            _code = null;
            Event("pairing_finished", Finished(id, "code_expired", "nobody entered the code in time"));
        });
        return new JsonObject { ["pairing_id"] = id };
    }

    private JsonObject GetPairingCode() => _code is { } c && c.Until > DateTime.UtcNow
        ? new JsonObject
        {
            ["active"] = true, ["pairing_id"] = c.PairingId, ["code"] = c.Code, ["link"] = CodeLink + c.Code,
            ["seconds_left"] = SecondsTo(c.Until),
        }
        : new JsonObject { ["active"] = false };

    /// <summary>Withdraws the active code, if any; withdrawing none is not an error.</summary>
    private JsonObject CancelCode(string why)
    {
        if (_code is { } c) Event("pairing_finished", Finished(c.PairingId, "cancelled", why));
        _code = null;
        return new JsonObject();
    }

    private static JsonObject Finished(string pairingId, string code, string message) =>
        new() { ["pairing_id"] = pairingId, ["ok"] = false, ["error"] = Error(code, message) };

    private JsonObject CreateGuestInvitation(JsonObject p)
    {
        var via = Text(p, "via");
        if (via == "code") return CreatePairingCode();
        if (via is not ("text" or "nearby")) throw Invalid("\"via\" must be code, text or nearby");
        var card = Card(Addresses(p));
        var o = new JsonObject { ["seconds"] = OpenWindow(Int(p, "seconds") ?? 60) };
        card["s"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        if (via == "text") o["invitation"] = "beamguest1." + Base64Url(card);
        return o;
    }

    private JsonObject JoinGuest(JsonObject p)
    {
        var (code, invitation, shortId, addresses) = (Text(p, "code"), Text(p, "invitation"), Text(p, "short_id"), Addresses(p));
        if (new object?[] { code, invitation, shortId, addresses }.Count(x => x != null) != 1)
            throw Invalid("give exactly one of code, invitation, short_id or addresses");
        if (code != null) throw NoPeer(CheckCode(code));
        if (shortId != null) throw new Fail("not_found", $"no device nearby has the short id {shortId}");
        throw Unreachable(invitation == null ? addresses! : Texts(Card(invitation, "beamguest1.", "guest invitation"), "a") ?? []);
    }

    private JsonObject ListHistory(JsonObject p)
    {
        var (query, direction, deviceId) = (Text(p, "query"), Text(p, "direction"), Text(p, "device_id"));
        var (status, category, guest, since, until) = (Text(p, "status"), Text(p, "category"), Bool(p, "guest"), Long(p, "since"), Long(p, "until"));
        static long When(JsonObject e) => Long(e, "finished_at") ?? Long(e, "started_at") ?? 0;
        static string Words(JsonObject e) => string.Join("\n", new[] { Text(e, "device_name"), Text(e, "text_excerpt") }
            .Concat(Texts(e, "items") ?? []).Concat(Texts(e, "saved_as") ?? []));
        var all = store.History.OfType<JsonObject>().ToList();
        var matched = all.Where(e =>
            (query == null || Words(e).Contains(query, StringComparison.OrdinalIgnoreCase))
            && (direction == null || (Text(e, "direction") ?? "receive") == direction)
            && (deviceId == null || Text(e, "device_id") == deviceId)
            && (status == null || Text(e, "status") == status)
            && (category == null || Text(e, "category") == category)
            && (guest == null || (Bool(e, "guest") ?? false) == guest)
            && (since == null || When(e) >= since) && (until == null || When(e) <= until))
            .OrderByDescending(When).ToList();
        var page = matched.Skip(Math.Max(0, Int(p, "offset") ?? 0)).Take(Math.Max(0, Int(p, "limit") ?? int.MaxValue));
        return new JsonObject
        {
            ["entries"] = new JsonArray([.. page.Select(e => e.DeepClone())]), ["total"] = all.Count, ["matched"] = matched.Count,
        };
    }

    private JsonObject HistoryEntry(string entryId) =>
        store.History.OfType<JsonObject>().FirstOrDefault(e => Text(e, "entry_id") == entryId)
            ?? throw new Fail("not_found", $"no history entry has the id {entryId}");

    private JsonObject RemoveHistoryEntry(string entryId)
    {
        store.History.Remove(HistoryEntry(entryId));
        store.Save();
        Event("history_changed", new JsonObject { ["total"] = store.History.Count });
        return new JsonObject();
    }

    private JsonObject ClearHistory()
    {
        var removed = store.History.Count;
        store.History.Clear();
        store.Save();
        Event("history_changed", Zeros("total"));
        return new JsonObject { ["removed"] = removed };
    }

    private void Event(string name, JsonObject data) => _after.Add(new JsonObject { ["t"] = "evt", ["event"] = name, ["data"] = data });

    private void Flush()
    {
        foreach (var message in _after) wire.Send(message);
        _after.Clear();
    }

    /// <summary>Runs an action later under the same lock as the requests; its events go out at once.</summary>
    private void Later(int ms, Action action) => _ = Task.Delay(ms).ContinueWith(_ =>
    {
        lock (_gate)
        {
            action();
            Flush();
        }
    }, TaskScheduler.Default);

    private static int SecondsTo(DateTime until) => Math.Max(0, (int)Math.Ceiling((until - DateTime.UtcNow).TotalSeconds));
    private static Fail Invalid(string message) => new("invalid_request", message);
    private static Fail UnknownDevice(string id) => new("not_found", $"no trusted device has the id {id}");
    private static Fail NoPeer(string code) => new("peer_not_there", $"no device is offering the code {code}: " + NoNetwork);
    private static Fail Unreachable(List<string> addresses) => new("unreachable",
        (addresses.Count == 0 ? "no address to try" : "nobody answers at " + string.Join(", ", addresses)) + ": " + NoNetwork);

    private static JsonObject Zeros(params string[] keys)
    {
        var o = new JsonObject();
        foreach (var key in keys) o[key] = 0;
        return o;
    }

    private static JsonArray Array(IEnumerable<string> items) => new([.. items.Select(i => (JsonNode)i)]);

    private static string Base64Url(JsonObject body) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(body.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The object a Base64Url text holds, or null when it holds none.</summary>
    private static JsonObject? FromBase64Url(string text)
    {
        var raw = text.Replace('-', '+').Replace('_', '/');
        try { return JsonNode.Parse(Convert.FromBase64String(raw.PadRight(raw.Length + (4 - raw.Length % 4) % 4, '='))) as JsonObject; }
        catch (Exception e) when (e is FormatException or JsonException) { return null; }
    }

    private static string? Text(JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    private static string Need(JsonObject o, string key) => Text(o, key) ?? throw Invalid($"\"{key}\" is required");

    private static bool? Bool(JsonObject o, string key) => o[key]?.GetValueKind() is JsonValueKind.True ? true
        : o[key]?.GetValueKind() is JsonValueKind.False ? false : null;

    private static long? Long(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<long>(out var n) ? n : null;

    private static int? Int(JsonObject o, string key) => Long(o, key) is { } n ? (int)Math.Clamp(n, int.MinValue, int.MaxValue) : null;

    private static List<string>? Texts(JsonObject o, string key) => o[key] is JsonArray a ? [.. a.Select(x => x?.GetValueKind() == JsonValueKind.String ? x.GetValue<string>() : "")] : null;

    /// <summary>The "addresses" list, each entry an address with a port.</summary>
    private static List<string>? Addresses(JsonObject p)
    {
        var list = Texts(p, "addresses");
        if (list != null && list.Any(a => !IPEndPoint.TryParse(a, out var ep) || ep.Port == 0)) throw Invalid("not an address with a port");
        return list;
    }
}

internal static class JsonObjectExtensions
{
    /// <summary>Sets a key and returns the object, so small results read as one expression.</summary>
    public static JsonObject With(this JsonObject o, string key, JsonNode? value)
    {
        o[key] = value;
        return o;
    }
}
