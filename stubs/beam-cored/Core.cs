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
    private string _reflector = "not_asked";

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
        if (req?["t"]?.GetValueKind() != JsonValueKind.String || req["t"]!.GetValue<string>() != "req"
            || req["id"] is not JsonValue idValue || !idValue.TryGetValue<long>(out var id))
        {
            Console.Error.WriteLine("ignored a line that is not a request: " + line);
            return;
        }
        var method = Str(req, "method") ?? "";
        var p = req["params"] as JsonObject ?? new JsonObject();
        lock (_gate)
        {
            JsonObject reply;
            try
            {
                reply = new JsonObject { ["t"] = "res", ["id"] = id, ["ok"] = true, ["result"] = Answer(method, p) };
            }
            catch (Exception e)
            {
                _after.Clear();
                _exitAfter = false;
                if (e is not Fail) Console.Error.WriteLine(method + " failed: " + e);
                var (code, message) = e switch
                {
                    Fail f => (f.Code, f.Message),
                    IOException or UnauthorizedAccessException => ("io", e.Message),
                    _ => ("internal", e.Message),
                };
                reply = new JsonObject { ["t"] = "res", ["id"] = id, ["ok"] = false, ["error"] = Error(code, message) };
            }
            wire.Send(reply);
            foreach (var message in _after) wire.Send(message);
            _after.Clear();
            if (_exitAfter) Environment.Exit(0);
        }
    }

    private JsonObject Answer(string method, JsonObject p) => method switch
    {
        "get_status" => Status(),
        "get_activity" => Activity(),
        "get_crypto_info" => new JsonObject
        {
            ["tls"] = "none (" + NoNetwork + ")", ["identity_keys"] = "none (the identity is random, without keys)",
            ["cipher_suites"] = new JsonArray(), ["key_exchange_groups"] = new JsonArray(), ["hash"] = "sha256",
        },
        "get_diagnostics" => Diagnostics(Bool(p, "ask_reflector") == true),
        "get_port_mapping" => PortMapping(),
        "network_changed" => new JsonObject(),
        "prepare_quit" => new JsonObject
        {
            ["would_interrupt"] = false, ["active_transfers"] = new JsonArray(), ["queued"] = 0,
            ["offers_waiting"] = 0, ["guest_sessions"] = 0, ["queue_persisted"] = false,
        },
        "shutdown" => Leave(),
        "reset_identity" => ResetIdentity(p),
        "get_settings" => store.Settings(),
        "update_settings" => UpdateSettings(p),
        "list_devices" or "list_nearby" => Empty("devices"),
        "list_transfers" => Empty("transfers"),
        "list_queue" => Empty("jobs"),
        "list_connections" => Empty("connections"),
        "list_guests" => Empty("sessions"),
        "clear_finished_transfers" => new JsonObject { ["removed"] = 0 },
        "rename_device" or "revoke_device" or "set_device_require_approval" or "set_device_addresses"
            or "add_device_addresses" or "remove_device_address" or "set_device_receive_policy"
            or "set_device_receive_dir" or "check_device" or "repair_device" or "connect_now" or "cancel_connect"
            => throw UnknownDevice(Need(p, "device_id")),
        "send" => Send(p),
        "send_text" => SendText(p),
        "preview_text" => PreviewText(Need(p, "text")),
        "respond_offer" or "cancel_transfer" or "pause_transfer" or "resume_transfer" or "retry_transfer"
            or "remove_transfer" or "get_text" or "save_text"
            => throw new Fail("not_found", $"no transfer has the id {Need(p, "transfer_id")}"),
        "create_connection_details" => new JsonObject
        {
            ["details"] = "beamc1." + Base64Url(new JsonObject
            {
                ["k"] = store.DeviceId, ["n"] = DeviceName(), ["a"] = Array(Addresses(p, "addresses") ?? []),
            }),
        },
        "apply_connection_details" => ApplyConnectionDetails(Need(p, "details")),
        "open_pairing" => new JsonObject { ["seconds"] = OpenWindow(Math.Clamp(Int(p, "seconds") ?? 60, 10, 600)) },
        "close_pairing" => ClosePairing(),
        "create_invitation" => CreateInvitation(p),
        "pair_with_invitation" => throw Unreachable(CheckInvitation(Need(p, "invitation"))),
        "pair_with_nearby" => throw new Fail("not_found", $"no device nearby has the short id {Need(p, "short_id")}"),
        "pair_with_address" => throw Unreachable(Addresses(p, "addresses") is { Count: > 0 } a ? a : throw Invalid("addresses are required")),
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
        "retry_history_entry" => RetryHistoryEntry(Need(p, "entry_id")),
        "create_guest_invitation" => CreateGuestInvitation(p),
        "join_guest" => JoinGuest(p),
        "guest_send" or "end_guest_session" or "resume_guest_session"
            => throw new Fail("not_found", $"no guest session has the id {Need(p, "session_id")}"),
        _ => throw Invalid($"unknown method \"{method}\""),
    };

    // ----- Status, activity, diagnostics ----------------------------------

    public JsonObject Status()
    {
        var visible = store.Flag("lan_visible");
        var browse = store.MaybeFlag("lan_browse") ?? visible;
        return new JsonObject
        {
            ["core_version"] = (typeof(Core).Assembly.GetName().Version?.ToString(3) ?? "0.0.0") + "-stand-in",
            ["protocol_version"] = 1,
            ["device_id"] = store.DeviceId,
            ["fingerprint"] = store.Fingerprint,
            ["short_id"] = store.ShortId,
            ["device_name"] = DeviceName(),
            ["os"] = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
            ["key_store"] = keyStore,
            ["listen_port"] = store.Number("listen_port"),
            ["listen_addresses"] = new JsonArray(),
            ["lan_visible"] = visible,
            ["discovery_active"] = false,
            ["lan_browse"] = browse,
            ["discovery_announcing"] = false,
            ["discovery_browsing"] = false,
            ["discovery_error"] = visible || browse ? NoNetwork : null,
            ["pairing_open_secs"] = _pairingUntil is { } until ? (int)Math.Ceiling((until - DateTime.UtcNow).TotalSeconds) : null,
            ["internet_reachable"] = store.Flag("internet_reachable"),
        };
    }

    private static JsonObject Activity() => new()
    {
        ["state"] = "idle", ["sending"] = 0, ["receiving"] = 0, ["offers_waiting"] = 0, ["pairings_waiting"] = 0,
        ["queued"] = 0, ["needs_attention"] = 0, ["active_sending"] = 0, ["active_receiving"] = 0,
        ["keep_awake"] = false, ["guest_sessions"] = 0,
    };

    private JsonObject PortMapping()
    {
        var enabled = store.Flag("port_mapping_enabled");
        var o = new JsonObject { ["state"] = enabled ? "unsupported" : "off", ["enabled"] = enabled, ["internal_port"] = store.Number("listen_port") };
        if (enabled) o["last_error"] = Error("not_supported", NoNetwork);
        return o;
    }

    private JsonObject Diagnostics(bool askReflector)
    {
        var s = store.Settings();
        var status = Status();
        var reflectorSet = s["reflector_address"] != null;
        if (askReflector && reflectorSet) _reflector = "no_answer";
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
            ["mdns"] = new JsonObject
            {
                ["visible"] = status["lan_visible"]!.DeepClone(), ["browse"] = status["lan_browse"]!.DeepClone(),
                ["announcing"] = false, ["browsing"] = false, ["error"] = status["discovery_error"]?.DeepClone(), ["nearby"] = 0,
            },
            ["pairing_service"] = new JsonObject
            {
                ["state"] = !store.Flag("pairing_service_enabled") ? "off" : s["pairing_service_url"] == null ? "no_address" : "unavailable",
                ["enabled"] = store.Flag("pairing_service_enabled"), ["address_set"] = s["pairing_service_url"] != null,
                ["internet_reachable"] = store.Flag("internet_reachable"), ["reflector_set"] = reflectorSet,
                ["code_active"] = _code != null, ["kept_connections"] = 0,
            },
            ["reflector"] = new JsonObject { ["state"] = reflectorSet ? _reflector : "not_configured" },
            ["incoming"] = new JsonObject { ["attempts"] = 0, ["authenticated"] = 0, ["trusted"] = 0 },
            ["devices"] = new JsonArray(),
            ["port_mapping"] = PortMapping(),
            ["reasons"] = new JsonArray(),
        };
    }

    // ----- Lifecycle and settings -----------------------------------------

    private JsonObject Leave()
    {
        _exitAfter = true;
        return new JsonObject();
    }

    private JsonObject ResetIdentity(JsonObject p)
    {
        if (Str(p, "confirm") != "reset_identity") throw Invalid("confirm must be \"reset_identity\"");
        var old = store.DeviceId;
        // There are no trusted devices, so keep_devices has nothing to keep or drop.
        store.NewIdentity();
        _exitAfter = true;
        return new JsonObject
        {
            ["old_device_id"] = old, ["device_id"] = store.DeviceId, ["fingerprint"] = store.Fingerprint,
            ["key_store"] = keyStore, ["kept_devices"] = Bool(p, "keep_devices") == true, ["restart_required"] = true,
        };
    }

    private JsonObject UpdateSettings(JsonObject p)
    {
        var before = Status().ToJsonString();
        var change = (JsonObject)p.DeepClone();
        var confirmed = Bool(change, "history_clear_confirmed") == true;
        change.Remove("history_clear_confirmed");
        var historyOff = Str(change, "history_retention") == "off" && store.Text("history_retention") != "off";
        if (historyOff && store.History.Count > 0 && !confirmed)
            throw Invalid("switching the history off deletes it: send history_clear_confirmed");
        store.Merge(change);
        if (historyOff && store.History.Count > 0) ClearHistory();
        if (Status() is var after && after.ToJsonString() != before) Event("status_changed", after);
        return store.Settings();
    }

    private string DeviceName() => store.Text("device_name") is { Length: > 0 } name ? name : Environment.MachineName;

    // ----- Sending ---------------------------------------------------------

    private static IReadOnlyList<string> Recipients(JsonObject p) =>
        Strs(p, "device_ids") is { Count: > 0 } ids ? ids
        : Str(p, "device_id") is { Length: > 0 } one ? [one]
        : throw Invalid("device_id or device_ids is required");

    private static JsonObject Send(JsonObject p)
    {
        var to = Recipients(p);
        if (Strs(p, "paths") is not { Count: > 0 }) throw Invalid("paths are required");
        throw UnknownDevice(to[0]);
    }

    private static JsonObject SendText(JsonObject p)
    {
        var to = Recipients(p);
        var text = Need(p, "text");
        if (text.Length == 0) throw Invalid("the text is empty");
        if (Encoding.UTF8.GetByteCount(text) > TextMaxBytes) throw new Fail("too_large", $"the text is larger than {TextMaxBytes} bytes");
        throw UnknownDevice(to[0]);
    }

    private static JsonObject PreviewText(string text)
    {
        var clean = new string(text.Where(ch => !char.IsControl(ch) || ch is '\n' or '\r' or '\t').ToArray());
        var bytes = Encoding.UTF8.GetByteCount(clean);
        var urls = Url().Matches(clean).Select(m => m.Value).ToArray();
        var trimmed = clean.Trim();
        return new JsonObject
        {
            ["bytes"] = bytes,
            ["characters"] = new StringInfo(clean).LengthInTextElements,
            ["lines"] = clean.Length == 0 ? 0 : clean.TrimEnd('\n').Split('\n').Length,
            ["content"] = urls.Length == 1 && urls[0] == trimmed ? "link" : "text",
            ["urls"] = Array(urls),
            ["limit_bytes"] = TextMaxBytes,
            ["too_large"] = bytes > TextMaxBytes,
            ["removed_control_characters"] = text.Length - clean.Length,
        };
    }

    // ----- Pairing ---------------------------------------------------------

    private int OpenWindow(int seconds)
    {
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

    private JsonObject CreateInvitation(JsonObject p)
    {
        var addresses = Addresses(p, "addresses") ?? [];
        var seconds = OpenWindow(Math.Clamp(Int(p, "seconds") ?? 600, 10, 600));
        var body = new JsonObject
        {
            ["k"] = store.DeviceId, ["n"] = DeviceName(), ["a"] = Array(addresses),
            ["e"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + seconds, ["s"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
        };
        var check = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body.ToJsonString()))[..4]);
        return new JsonObject { ["invitation"] = "beam1." + Base64Url(body) + "." + check, ["seconds"] = seconds };
    }

    /// <summary>Reads an invitation as far as this side can: its addresses, or why it is no good.</summary>
    private IReadOnlyList<string> CheckInvitation(string invitation)
    {
        var text = new string([.. invitation.Where(ch => !char.IsWhiteSpace(ch))]);
        var parts = text.Split('.');
        if (parts.Length != 3 || parts[0] != "beam1") throw Invalid("this is not an invitation");
        JsonObject body;
        try { body = FromBase64Url(parts[1]); }
        catch (Exception e) when (e is FormatException or JsonException) { throw Invalid("the invitation is damaged"); }
        if (Str(body, "k") == store.DeviceId) throw Invalid("this is this computer's own invitation");
        if (body["e"] is JsonValue e2 && e2.TryGetValue<long>(out var expires) && expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            throw new Fail("expired", "the invitation has expired");
        return Strs(body, "a") ?? [];
    }

    /// <summary>The 8 characters of a code as typed, with its link prefix, dashes, spaces and case dropped.</summary>
    private static string CheckCode(string code)
    {
        var text = code.Trim();
        if (text.StartsWith("brivatia:pair#", StringComparison.OrdinalIgnoreCase)) text = text["brivatia:pair#".Length..];
        var compact = new string([.. text.Where(char.IsAsciiLetterOrDigit)]).ToUpperInvariant();
        return compact.Length == 8 ? compact : throw new Fail("invalid_code", "a pairing code has 8 letters and digits");
    }

    private JsonObject CreatePairingCode()
    {
        CancelCode("a new code replaced this one");
        var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        var code = new string([.. Enumerable.Range(0, 8).Select(_ => CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)])]);
        var until = DateTime.UtcNow.AddSeconds(CodeSeconds);
        _code = (id, code, until);
        // The code follows the reply on the event stream, as the client expects.
        Later(200, () =>
        {
            if (_code?.PairingId != id) return;
            Event("pairing_code", new JsonObject
            {
                ["pairing_id"] = id, ["code"] = code, ["code_display"] = code[..4] + "-" + code[4..],
                ["link"] = "brivatia:pair#" + code, ["seconds"] = (int)Math.Ceiling((until - DateTime.UtcNow).TotalSeconds),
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

    private JsonObject GetPairingCode()
    {
        if (_code is not { } c || c.Until <= DateTime.UtcNow) return new JsonObject { ["active"] = false };
        return new JsonObject
        {
            ["active"] = true, ["pairing_id"] = c.PairingId, ["code"] = c.Code, ["link"] = "brivatia:pair#" + c.Code,
            ["seconds_left"] = (int)Math.Ceiling((c.Until - DateTime.UtcNow).TotalSeconds),
        };
    }

    /// <summary>Withdraws the active code, if any; withdrawing none is not an error.</summary>
    private JsonObject CancelCode(string why)
    {
        if (_code is { } c)
        {
            _code = null;
            Event("pairing_finished", Finished(c.PairingId, "cancelled", why));
        }
        return new JsonObject();
    }

    private static JsonObject Finished(string pairingId, string code, string message) =>
        new() { ["pairing_id"] = pairingId, ["ok"] = false, ["error"] = Error(code, message) };

    private JsonObject ApplyConnectionDetails(string details)
    {
        var text = new string([.. details.Where(ch => !char.IsWhiteSpace(ch))]);
        if (text.StartsWith("beam1.", StringComparison.Ordinal)) throw Invalid("this is an invitation, not connection details");
        if (!text.StartsWith("beamc1.", StringComparison.Ordinal)) throw Invalid("these are not connection details");
        JsonObject body;
        try { body = FromBase64Url(text["beamc1.".Length..]); }
        catch (Exception e) when (e is FormatException or JsonException) { throw Invalid("the connection details are damaged"); }
        if (Str(body, "k") == store.DeviceId) throw Invalid("these are this computer's own connection details");
        throw new Fail("not_trusted", "pair with this device first: connection details only add addresses to a trusted device");
    }

    private JsonObject CreateGuestInvitation(JsonObject p)
    {
        switch (Str(p, "via"))
        {
            case "code":
                return CreatePairingCode();
            case "text" or "nearby":
                var addresses = Addresses(p, "addresses");
                var seconds = OpenWindow(Math.Clamp(Int(p, "seconds") ?? 60, 10, 600));
                var o = new JsonObject { ["seconds"] = seconds };
                if (Str(p, "via") == "text")
                    o["invitation"] = "beamguest1." + Base64Url(new JsonObject
                    {
                        ["k"] = store.DeviceId, ["n"] = DeviceName(), ["a"] = Array(addresses ?? []),
                        ["s"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                    });
                return o;
            default:
                throw Invalid("\"via\" must be code, text or nearby");
        }
    }

    private JsonObject JoinGuest(JsonObject p)
    {
        var code = Str(p, "code");
        var invitation = Str(p, "invitation");
        var shortId = Str(p, "short_id");
        var addresses = Addresses(p, "addresses");
        if (new object?[] { code, invitation, shortId, addresses }.Count(x => x != null) != 1)
            throw Invalid("give exactly one of code, invitation, short_id or addresses");
        if (code != null) throw NoPeer(CheckCode(code));
        if (shortId != null) throw new Fail("not_found", $"no device nearby has the short id {shortId}");
        if (invitation != null && !invitation.Trim().StartsWith("beamguest1.", StringComparison.Ordinal))
            throw Invalid("this is not a guest invitation");
        throw Unreachable(addresses ?? []);
    }

    // ----- History ---------------------------------------------------------

    private JsonObject ListHistory(JsonObject p)
    {
        var query = Str(p, "query");
        var direction = Str(p, "direction");
        var deviceId = Str(p, "device_id");
        var status = Str(p, "status");
        var category = Str(p, "category");
        var guest = Bool(p, "guest");
        var since = Long(p, "since");
        var until = Long(p, "until");
        static long When(JsonObject e) => Long(e, "finished_at") ?? Long(e, "started_at") ?? 0;
        var all = store.History.OfType<JsonObject>().ToList();
        var matched = all.Where(e =>
            (query == null || string.Join("\n", new[] { Str(e, "device_name"), Str(e, "text_excerpt") }
                .Concat(Strs(e, "items") ?? []).Concat(Strs(e, "saved_as") ?? []).OfType<string>())
                .Contains(query, StringComparison.OrdinalIgnoreCase))
            && (direction == null || (Str(e, "direction") ?? "receive") == direction)
            && (deviceId == null || Str(e, "device_id") == deviceId)
            && (status == null || Str(e, "status") == status)
            && (category == null || Str(e, "category") == category)
            && (guest == null || (Bool(e, "guest") ?? false) == guest)
            && (since == null || When(e) >= since)
            && (until == null || When(e) <= until))
            .OrderByDescending(When).ToList();
        var page = matched.Skip(Math.Max(0, Int(p, "offset") ?? 0)).Take(Math.Max(0, Int(p, "limit") ?? int.MaxValue));
        return new JsonObject
        {
            ["entries"] = new JsonArray(page.Select(e => e.DeepClone()).ToArray()),
            ["total"] = all.Count,
            ["matched"] = matched.Count,
        };
    }

    private JsonObject RemoveHistoryEntry(string entryId)
    {
        var entry = store.History.OfType<JsonObject>().FirstOrDefault(e => Str(e, "entry_id") == entryId)
            ?? throw new Fail("not_found", $"no history entry has the id {entryId}");
        store.History.Remove(entry);
        store.Save();
        Event("history_changed", new JsonObject { ["total"] = store.History.Count });
        return new JsonObject();
    }

    private JsonObject ClearHistory()
    {
        var removed = store.History.Count;
        store.History.Clear();
        store.Save();
        Event("history_changed", new JsonObject { ["total"] = 0 });
        return new JsonObject { ["removed"] = removed };
    }

    private JsonObject RetryHistoryEntry(string entryId)
    {
        var entry = store.History.OfType<JsonObject>().FirstOrDefault(e => Str(e, "entry_id") == entryId)
            ?? throw new Fail("not_found", $"no history entry has the id {entryId}");
        throw UnknownDevice(Str(entry, "device_id") ?? "");
    }

    // ----- Helpers ---------------------------------------------------------

    private void Event(string name, JsonObject data) =>
        _after.Add(new JsonObject { ["t"] = "evt", ["event"] = name, ["data"] = data });

    /// <summary>Sends the events of a timer, which has no reply to follow.</summary>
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

    private static JsonObject Empty(string name) => new() { [name] = new JsonArray() };
    private static Fail Invalid(string message) => new("invalid_request", message);
    private static Fail UnknownDevice(string id) => new("not_found", $"no trusted device has the id {id}");
    private static Fail Unreachable(IReadOnlyList<string> addresses) => new("unreachable",
        (addresses.Count == 0 ? "no address to try" : "nobody answers at " + string.Join(", ", addresses)) + ": " + NoNetwork);
    private static Fail NoPeer(string code) => new("peer_not_there", $"no device is offering the code {code}: " + NoNetwork);

    private static string Base64Url(JsonObject body) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(body.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static JsonObject FromBase64Url(string text)
    {
        var raw = text.Replace('-', '+').Replace('_', '/');
        raw = raw.PadRight(raw.Length + (4 - raw.Length % 4) % 4, '=');
        return JsonNode.Parse(Convert.FromBase64String(raw)) as JsonObject ?? throw new JsonException("not an object");
    }

    private static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    private static string Need(JsonObject o, string key) => Str(o, key) ?? throw Invalid($"\"{key}\" is required");

    private static bool? Bool(JsonObject o, string key) => o[key]?.GetValueKind() switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    private static long? Long(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<long>(out var n) ? n : null;

    private static int? Int(JsonObject o, string key) => Long(o, key) is { } n ? (int)Math.Clamp(n, int.MinValue, int.MaxValue) : null;

    private static List<string>? Strs(JsonObject o, string key) =>
        o[key] is JsonArray a ? [.. a.Select(x => x is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : "")] : null;

    /// <summary>An address list, each entry an address with a port.</summary>
    private static List<string>? Addresses(JsonObject o, string key)
    {
        var list = Strs(o, key);
        if (list != null && list.Any(a => !IPEndPoint.TryParse(a, out var ep) || ep.Port == 0))
            throw Invalid("not an address with a port");
        return list;
    }

    private static JsonArray Array(IEnumerable<string> items)
    {
        var a = new JsonArray();
        foreach (var item in items) a.Add(item);
        return a;
    }
}
