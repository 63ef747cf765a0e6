/*
 * Simulates the connection, diagnostics and sending parts of the beam service in memory, with test
 * hooks that choose outcomes. Most service calls first pass EnsureReady, then read device records
 * through Device and write them back through ReplaceDevice, with shared maps guarded by the Gate
 * lock. Slow work such as device checks, reflector queries, port mapping and connect attempts runs
 * in a Run task after a Delay, so callers get an immediate first state and a later event with the
 * outcome. Sends become transfer records that flow through Report, which refreshes the queue,
 * device counters and history, and queue jobs group the transfers that share one job id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrivaTia.Client;

public sealed partial class FakeBeamService : BeamServiceBase
{
    /// <summary>
    /// Every address is validated before anything changes, so one bad entry rejects the whole list.
    /// New addresses go in front of the known ones, and duplicates keep their first position.
    /// Addresses keeps at most eight, while UserAddresses keeps all of them. Example: known [A, B]
    /// plus given [B, C] concatenates to B, C, A, B, which becomes [B, C, A].
    /// </summary>
    public override Task AddDeviceAddressesAsync(string deviceId, IReadOnlyList<string> addresses, CancellationToken ct = default)
    {
        EnsureReady();
        if (addresses.Any(a => !LooksLikeAddress(a)))
        {
            throw Invalid("not an address with a port");
        }
        var device = Device(deviceId);
        ReplaceDevice(device with
        {
            Addresses = [.. addresses.Concat(device.Addresses).Distinct().Take(8)],
            UserAddresses = [.. addresses.Concat(device.UserAddresses).Distinct()],
        });
        // Runs after the record is replaced, so CheckWaiting sees the new addresses.
        CheckWaiting(deviceId);
        return Task.CompletedTask;
    }

    public override Task RemoveDeviceAddressAsync(string deviceId, string address, CancellationToken ct = default)
    {
        EnsureReady();
        var device = Device(deviceId);
        // Only the capped Addresses list decides existence, so an address kept in UserAddresses
        // but cut from Addresses by the cap of eight gives NotFound.
        if (!device.Addresses.Contains(address))
        {
            throw NotFound("the device does not have this address");
        }
        ReplaceDevice(device with
        {
            Addresses = [.. device.Addresses.Where(a => a != address)],
            UserAddresses = [.. device.UserAddresses.Where(a => a != address)],
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Serializes this device's id, name and addresses as JSON under the short keys k, n and a. The
    /// JSON is then base64 encoded after a beamc1. prefix, and ApplyConnectionDetailsAsync reverses
    /// exactly this encoding.
    /// </summary>
    public override Task<string> CreateConnectionDetailsAsync(IReadOnlyList<string>? addresses = null, CancellationToken ct = default)
    {
        EnsureReady();
        if (addresses != null && addresses.Any(a => !LooksLikeAddress(a)))
        {
            throw Invalid("not an address with a port");
        }
        // A null or empty address list falls back to the addresses the service listens on.
        var status = CurrentStatus();
        var json = JsonSerializer.Serialize(new
        {
            k = status.DeviceId,
            n = status.DeviceName,
            a = addresses is { Count: > 0 } ? addresses : status.ListenAddresses,
        });
        // Base64url form: '+' becomes '-', '/' becomes '_', and the '=' padding is dropped, so the
        // text contains only letters, digits, '-', '_' and the prefix dot.
        var details = "beamc1." + Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Task.FromResult(details);
    }

    /// <summary>Test connection details of a trusted device with known addresses.</summary>
    public string FakeConnectionDetails(string deviceId, params string[] addresses)
    {
        // Uses the same encoding as CreateConnectionDetailsAsync but skips EnsureReady and address
        // validation, and takes the name from the stored device's PeerName.
        var json = JsonSerializer.Serialize(new
        {
            k = deviceId, n = Device(deviceId).PeerName, a = addresses,
        });
        return "beamc1." + Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public override Task<string> ApplyConnectionDetailsAsync(string details, CancellationToken ct = default)
    {
        EnsureReady();
        // Removes whitespace anywhere in the text, so details that are wrapped across lines or
        // pasted with spaces still decode.
        var trimmed = new string([.. details.Where(c => !char.IsWhiteSpace(c))]);
        // Invitations have their own prefix and get a specific message here instead of the generic
        // one below.
        if (trimmed.StartsWith("beam1.", StringComparison.Ordinal))
        {
            throw Invalid("this is an invitation, not connection details");
        }
        if (!trimmed.StartsWith("beamc1.", StringComparison.Ordinal))
        {
            throw Invalid("these are not connection details");
        }
        string id;
        string[] addresses;
        // A failure in prefix removal, base64, JSON or a missing k or a property all end as one
        // damaged error. Null strings become empty strings.
        try
        {
            var raw = trimmed["beamc1.".Length..].Replace('-', '+').Replace('_', '/');
            // Restores the padding: (4 - length % 4) % 4 adds 0 for length 8, 2 for length 10 and
            // 1 for length 11. The outer % 4 stops a multiple of four from getting four extra
            // characters.
            raw = raw.PadRight(raw.Length + (4 - raw.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(raw));
            id = doc.RootElement.GetProperty("k").GetString() ?? "";
            addresses = [.. doc.RootElement.GetProperty("a").EnumerateArray().Select(x => x.GetString() ?? "")];
        }
        catch (Exception)
        {
            throw Invalid("the connection details are damaged");
        }
        // The id is never null here, so a null Status makes this false and the check passes.
        if (id == Status?.DeviceId)
        {
            throw Invalid("these are this device's own connection details");
        }
        // Only devices already in the trusted list can receive addresses this way.
        lock (Gate)
        {
            if (!_devices.Any(d => d.DeviceId == id))
            {
                throw new BeamException("not_trusted", "pair with this device first");
            }
        }
        // Goes through the same validation, so a decoded entry that is not an address throws
        // Invalid from here.
        AddDeviceAddressesAsync(id, addresses, ct);
        return Task.FromResult(id);
    }

    // ------------------------------------------------------------------ DIAGNOSTICS

    public override Task CheckDeviceAsync(string deviceId, CancellationToken ct = default)
    {
        EnsureReady();
        // Device is looked up before the busy mark, so a lookup failure leaves _checking
        // untouched.
        var device = Device(deviceId);
        lock (Gate)
        {
            // Add returns false when a check for this id is already in flight. The finally below
            // clears the mark even if the check throws.
            if (!_checking.Add(deviceId))
            {
                throw new BeamException("busy", "a test of this device runs");
            }
        }
        // The call returns at once, and the outcome arrives through OnDeviceChecked after
        // Delay(1200).
        Run(async () =>
        {
            try
            {
                await Delay(1200, default);
                FakePeer? peer;
                lock (Gate)
                {
                    _peers.TryGetValue(deviceId, out peer);
                }
                // device is the record captured when the call began, so the address, the mismatch
                // and the attempt list reflect that moment. The ReplaceDevice calls below reread
                // Device(deviceId) and so keep changes made during the wait.
                var address = device.Addresses.FirstOrDefault();
                var mismatch = device.Mismatch;
                // A check that ran changes what the device is known to have: a connected one is
                // connected, an unreachable one says so.
                DeviceCheck check;
                // A recorded identity mismatch wins over peer reachability and leaves the stored
                // device as it is.
                if (mismatch != null)
                {
                    check = new() { DeviceId = deviceId, Reachability = Reachability.NotReachable,
                                    Error = new("identity_mismatch", $"another key answered at {mismatch.Address}") };
                }
                else if (peer is { Reachable: true })
                {
                    check = new()
                    {
                        DeviceId = deviceId, Ok = true,
                        Reachability = DeviceReachability.Of(peer.Path), Path = peer.Path, Address = address,
                    };
                    ReplaceDevice(Device(deviceId) with
                    {
                        LastStatus = LastStatus.Connected,
                        LastConnectedAt = BeamTime.Now(),
                        Path = peer.Path,
                    });
                }
                else
                {
                    check = new() { DeviceId = deviceId, Reachability = Reachability.NotReachable,
                                    Error = new("unreachable", "no address of the device answered") };
                    ReplaceDevice(Device(deviceId) with
                    {
                        LastStatus = LastStatus.Unreachable,
                        Path = null,
                    });
                }
                // Each address gets a result. On success the first address is connected and the
                // rest are not_tried. On failure every address is identity_mismatch or no_answer,
                // depending on the mismatch. Example: two addresses and a reachable peer give
                // connected, not_tried.
                OnDeviceChecked(check with
                {
                    Attempt = new()
                    {
                        At = BeamTime.Now(), Purpose = "check", Path = check.Path, Error = check.Error,
                        Addresses = [.. device.Addresses.Select((a, i) => new AttemptAddress
                        {
                            Address = a, Kind = DeviceReachability.KindOf(a) == PathKind.Lan ? "lan" : "internet",
                            Result = check.Ok ? (i == 0 ? "connected" : "not_tried")
                                : mismatch != null ? "identity_mismatch" : "no_answer",
                            SeenFingerprint = device.Mismatch?.Fingerprint
                        })],
                    },
                });
            }
            finally
            {
                lock (Gate)
                {
                    _checking.Remove(deviceId);
                }
            }
        });
        return Task.CompletedTask;
    }

    public override Task<Diagnostics> GetDiagnosticsAsync(CancellationToken ct = default)
    {
        EnsureReady();
        return Task.FromResult(BuildDiagnostics());
    }

    /// <summary>
    /// Requires both a reflector address and the pairing service switched on. It returns a snapshot
    /// in the asking state at once. After a Delay it sets the state to answered with a public
    /// address and raises OnDiagnostics with a fresh snapshot.
    /// </summary>
    public override Task<Diagnostics> AskReflectorAsync(CancellationToken ct = default)
    {
        EnsureReady();
        lock (Gate)
        {
            if (_settings.ReflectorAddress == null || !_settings.PairingServiceEnabled)
            {
                throw new BeamException("pairing_service_off",
                    "the reflector needs its address and the pairing service switched on");
            }
        }
        _reflectorState = "asking";
        // Built after the state is set, so the returned snapshot already reports asking.
        var asking = BuildDiagnostics();
        Run(async () =>
        {
            await Delay(1500, default);
            _reflectorState = "answered";
            _publicAddress = "203.0.113.7:47470";
            OnDiagnostics(BuildDiagnostics());
        });
        return Task.FromResult(asking);
    }

    private Diagnostics BuildDiagnostics()
    {
        var status = CurrentStatus();
        BeamSettings settings;
        lock (Gate)
        {
            // The settings reference is read once under Gate, and that one reference is used for
            // the whole snapshot.
            settings = _settings;
        }
        // The pairing code is off when the service is disabled, otherwise no_address or ready
        // depending on the URL. PairingService.State below follows the same rule.
        List<DiagReason> reasons =
        [
            new() { Code = "ipv4_private_only", Severity = "info" },
            new() { Code = "ipv6_global", Severity = "info" },
            new()
            {
                Code = settings.PairingServiceEnabled
                    ? settings.PairingServiceUrl == null ? "pairing_service_no_address" : "pairing_service_ready"
                    : "pairing_service_off",
                Severity = "info",
            },
        ];
        // Neither visible nor browsing gives mdns_off, and browsing without being visible gives
        // mdns_not_visible. A visible device adds no mDNS reason.
        if (!status.LanVisible && !status.LanBrowse)
        {
            reasons.Add(new() { Code = "mdns_off", Severity = "info" });
        }
        else if (!status.LanVisible)
        {
            reasons.Add(new() { Code = "mdns_not_visible", Severity = "info" });
        }
        // nat_detected appears only after a reflector answer has set the state to answered.
        if (_reflectorState == "answered")
        {
            reasons.Add(new() { Code = "nat_detected", Severity = "info", Subject = _publicAddress });
        }
        // Reflector.State reports not_configured whenever no reflector address is set, whatever
        // _reflectorState holds. The reasons list ends with the entries from PortMappingReasons
        // for the current mapping.
        return new()
        {
            GeneratedAt = BeamTime.Now(),
            Listening = new()
            {
                Bound = true, Address = "[::]:47470", Port = 47470,
                AllInterfaces = true, Transport = "udp", ConfiguredPort = settings.ListenPort,
            },
            Interfaces =
            [
                new()
                {
                    Name = "Wi-Fi", DefaultRoute = true,
                    Addresses =
                    [
                        new() { Address = "192.168.1.42", Family = "ipv4", Kind = "private" },
                        new() { Address = "2a02:1210:5c0e:4a00::1b07", Family = "ipv6", Kind = "global_ipv6" },
                        new() { Address = "fe80::4a2:91ff:fe3c:1b07", Family = "ipv6", Kind = "link_local" },
                    ],
                },
            ],
            Routes = new()
            {
                Ipv4Default = true, Ipv6Default = true,
                Ipv4Source = "192.168.1.42", Ipv6Source = "2a02:1210:5c0e:4a00::1b07",
            },
            Mdns = new()
            {
                Visible = status.LanVisible, Browse = status.LanBrowse, Announcing = status.DiscoveryAnnouncing,
                Browsing = status.DiscoveryBrowsing, Nearby = Nearby.Count,
            },
            PairingService = new()
            {
                State = settings.PairingServiceEnabled
                    ? settings.PairingServiceUrl == null ? "no_address" : "ready"
                    : "off",
                Enabled = settings.PairingServiceEnabled,
                AddressSet = settings.PairingServiceUrl != null,
                InternetReachable = settings.InternetReachable,
                ReflectorSet = settings.ReflectorAddress != null,
                CodeActive = ActivePairingCode != null,
                KeptConnections = Connections.Values.Count(c => c.State == ConnectState.Connected),
            },
            Reflector = new()
            {
                State = settings.ReflectorAddress == null ? "not_configured" : _reflectorState,
                PublicAddress = _publicAddress,
            },
            Incoming = new()
            {
                Attempts = 3, Authenticated = 3, Trusted = 3,
                LastAt = BeamTime.Now() - 300,
            },
            Devices = [.. DevicesSnapshot().Select(d => new DiagDevice
            {
                DeviceId = d.DeviceId, Name = d.DisplayName,
                Reachability = d.Reachability ?? Reachability.Unknown, ConnectedNow = d.ConnectedNow, Path = d.Path,
                Addresses = [.. d.Addresses.Select(a => new DiagDeviceAddress
                    { Address = a, Kind = DeviceReachability.KindOf(a) == PathKind.Lan ? "lan" : "internet" })],
                Mismatch = d.Mismatch, LastConnectedAt = d.LastConnectedAt, LastStatus = d.LastStatus,
            })],
            PortMapping = PortMapping,
            Reasons = [.. reasons.Concat(PortMappingReasons(PortMapping))],
        };
    }

    public override Task<PortMapping> GetPortMappingAsync(CancellationToken ct = default)
    {
        EnsureReady();
        return Task.FromResult(PortMapping);
    }

    /// <summary>
    /// Simulate asking the router for a mapping; the test chooses the outcome.  The asking state
    /// is reported first and the outcome follows after a short wait.
    /// </summary>
    public void SimulatePortMapping(PortMappingState outcome, bool changed = false, int? externalPort = null)
    {
        // The listen port becomes the internal port, and also the external port unless
        // externalPort is given.
        int port;
        lock (Gate)
        {
            port = _settings.ListenPort;
        }
        // Off is reported at once, with no asking step and no background task.
        if (outcome == PortMappingState.Off)
        {
            OnPortMapping(new() { State = PortMappingState.Off, InternalPort = port });
            return;
        }
        OnPortMapping(new()
        {
            State = PortMappingState.Asking, Enabled = true, Gateway = "192.168.1.1",
            InternalPort = port,
        });
        Run(async () =>
        {
            await Delay(1500, default);
            var external = externalPort ?? port;
            var now = BeamTime.Now();
            // Mapped and BehindAnotherNat carry an external address and a lifetime counted from
            // now. PortDiffers is true when externalPort differs from the listen port, for example
            // listen port 5000 with externalPort 6000. Only Mapped carries changed. Any other
            // outcome, including Asking, ends as Unsupported.
            OnPortMapping(outcome switch
            {
                PortMappingState.Mapped => new()
                {
                    State = outcome, Enabled = true, Protocol = "pcp", Gateway = "192.168.1.1",
                    ExternalAddress = $"203.0.113.7:{external}", InternalPort = port,
                    LifetimeSecs = 1800, ExpiresAt = now + 1800, LifetimeRemainingSecs = 1800,
                    PortDiffers = external != port, Changed = changed,
                },
                PortMappingState.BehindAnotherNat => new()
                {
                    State = outcome, Enabled = true, Protocol = "nat_pmp", Gateway = "192.168.1.1",
                    ExternalAddress = $"100.64.12.34:{external}", InternalPort = port,
                    LifetimeSecs = 1800, ExpiresAt = now + 1800, LifetimeRemainingSecs = 1800,
                    PortDiffers = external != port,
                },
                PortMappingState.Failed => new()
                {
                    State = outcome, Enabled = true, Protocol = "pcp", Gateway = "192.168.1.1",
                    InternalPort = port, LastError = new("failed", "the router refused: NOT_AUTHORIZED"),
                },
                _ => new() { State = PortMappingState.Unsupported, Enabled = true, Gateway = "192.168.1.1", InternalPort = port },
            });
        });
    }

    /// <summary>What the diagnostics say about the mapping.</summary>
    private static IEnumerable<DiagReason> PortMappingReasons(PortMapping m) => m.State switch
    {
        PortMappingState.Asking => [new DiagReason { Code = "port_mapping_asking", Severity = "info" }],
        PortMappingState.Mapped =>
        [
            new() { Code = "port_mapped", Severity = "info", Subject = m.ExternalAddress },
            .. m.PortDiffers == true ? new[] { new DiagReason { Code = "port_mapping_other_port", Severity = "info", Subject = m.ExternalAddress } } : [],
            .. m.Changed ? new[] { new DiagReason { Code = "port_mapping_address_changed", Severity = "warning" } } : [],
        ],
        PortMappingState.Unsupported => [new DiagReason { Code = "port_mapping_unsupported", Severity = "warning" }],
        PortMappingState.BehindAnotherNat => [new DiagReason { Code = "port_mapping_behind_another_nat", Severity = "warning", Subject = m.ExternalAddress }],
        PortMappingState.Failed => [new DiagReason { Code = "port_mapping_failed", Severity = "problem", Subject = m.LastError?.Message }],
        _ => [],
    };

    // ------------------------------------------------------------------- CONNECT

    public override Task ConnectNowAsync(string deviceId, CancellationToken ct = default)
    {
        EnsureReady();
        var device = Device(deviceId);
        RequireService();
        if (device.CanConnectNow == false)
        {
            throw new BeamException("no_pair_secret", "this device was paired before connecting over the Internet existed; pair it again");
        }
        CancellationTokenSource cts;
        FakePeer? peer;
        lock (Gate)
        {
            // A new attempt replaces a running one for the same device. The old source is removed
            // and cancelled before the new one is stored, so _connecting holds one source per
            // device.
            if (_connecting.Remove(deviceId, out var existing))
            {
                existing.Cancel();
            }
            // Linked to _life, so cancelling _life also cancels this attempt.
            cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            _connecting[deviceId] = cts;
            _peers.TryGetValue(deviceId, out peer);
        }
        // A device whose PeerName equals this one literal simulates a peer that never takes part:
        // the long wait runs and the attempt then fails.
        bool notThere = device.PeerName == "Linux Workstation";
        // Lan only when the known peer was already on LAN; otherwise, including when there is no
        // peer, the path is HolePunched.
        PathKind path = peer?.Path == PathKind.Lan ? PathKind.Lan : PathKind.HolePunched;
        OnConnectUpdate(new()
        {
            DeviceId = deviceId, State = ConnectState.Looking, ExpiresAt = BeamTime.Now() + 120,
        });
        Run(async () =>
        {
            try
            {
                // Both waits observe cts.Token, which CancelConnectAsync, a newer ConnectNowAsync
                // on the same device or _life can cancel.
                await Delay(notThere ? 120_000 : 2500, cts.Token);
                if (notThere)
                {
                    OnConnectUpdate(new()
                    {
                        DeviceId = deviceId, State = ConnectState.Failed,
                        Error = new("peer_not_there", "the other device did not choose Connect within the wait"),
                    });
                    return;
                }
                OnConnectUpdate(new() { DeviceId = deviceId, State = ConnectState.Connecting });
                await Delay(1200, cts.Token);
                lock (Gate)
                {
                    if (peer != null)
                    {
                        // Marks the peer reachable on the chosen path and raises its speed to at
                        // least 12,000,000 when lower. A device with no peer entry gets none
                        // created.
                        _peers[deviceId] = peer with
                        {
                            Reachable = true, Path = path, BytesPerSecond = Math.Max(peer.BytesPerSecond, 12_000_000),
                        };
                    }
                }
                OnConnectUpdate(new() { DeviceId = deviceId, State = ConnectState.Connected, Path = path });
                ReplaceDevice(Device(deviceId) with
                {
                    LastConnectedAt = BeamTime.Now(),
                    LastStatus = LastStatus.Connected,
                    Path = path,
                });
                CheckWaiting(deviceId);
            }
            finally
            {
                lock (Gate)
                {
                    // Removes the entry only while it is still this attempt's source. A newer
                    // attempt may have replaced it, and that entry must stay.
                    if (_connecting.TryGetValue(deviceId, out var owned) && owned == cts)
                    {
                        _connecting.Remove(deviceId);
                    }
                }
            }
        });
        return Task.CompletedTask;
    }

    public override Task CancelConnectAsync(string deviceId, CancellationToken ct = default)
    {
        EnsureReady();
        CancellationTokenSource? cts;
        lock (Gate)
        {
            // Removal happens under Gate and cancelling happens outside it. The running attempt's
            // finally then finds no entry of its own and leaves the map alone.
            _connecting.Remove(deviceId, out cts);
        }
        if (cts == null)
        {
            throw NotFound("no connection attempt is running for this device");
        }
        cts.Cancel();
        // The cancelled Failed update is sent from here, not from the attempt task.
        OnConnectUpdate(new()
        {
            DeviceId = deviceId, State = ConnectState.Failed, Error = new("cancelled", "cancelled"),
        });
        return Task.CompletedTask;
    }

    public override Task<IReadOnlyList<DeviceConnection>> ListConnectionsAsync(CancellationToken ct = default)
    {
        EnsureReady();
        // Only connections in the Connected state are listed.
        return Task.FromResult<IReadOnlyList<DeviceConnection>>(
            [.. Connections.Values.Where(c => c.State == ConnectState.Connected)
                .Select(c => new DeviceConnection { DeviceId = c.DeviceId, Path = c.Path })]);
    }

    // ------------------------------------------------------------------ SENDING

    public override Task<string> SendAsync(string deviceId, IReadOnlyList<string> paths, string? address = null, CancellationToken ct = default)
    {
        EnsureReady();
        // Called only for its lookup of the id before anything starts; the result is discarded.
        Device(deviceId);
        if (address != null && !LooksLikeAddress(address))
        {
            throw Invalid($"\"{address}\" is not an address with a port");
        }
        // A single send always gets a fresh job id and is always queued.
        return Task.FromResult(StartSend(deviceId, paths, NewHexId(), queue: true));
    }

    private string StartSend(string deviceId, IReadOnlyList<string> paths, string jobId, bool queue)
    {
        var device = Device(deviceId);
        if (paths.Count == 0)
        {
            throw Invalid("nothing to send");
        }
        // Every path must be fully qualified, and the first relative one is named in the error.
        var relative = paths.FirstOrDefault(p => !Path.IsPathFullyQualified(p));
        if (relative != null)
        {
            throw Invalid($"not an absolute path: {relative}");
        }
        // EntryCount counts the given paths, while FileCount and TotalBytes come from Measure.
        var (files, bytes) = Measure(paths);
        // Items shows at most twenty last path parts while ItemCount keeps the full count.
        // Example: 25 paths give 20 items and an ItemCount of 25.
        var transfer = new TransferInfo
        {
            TransferId = NewHexId(), Direction = TransferDirection.Send,
            DeviceId = deviceId, DeviceName = device.DisplayName,
            State = TransferState.Connecting, EntryCount = paths.Count, FileCount = files,
            TotalBytes = bytes, StartedAt = BeamTime.Now(), JobId = queue ? jobId : null, Attempts = 1,
            Items = [.. paths.Select(TransferNames.LastPart).Take(20)], ItemCount = paths.Count,
        };
        var names = paths.Select(TransferNames.LastPart).ToArray();
        RememberNames(transfer.TransferId, names);
        lock (Gate)
        {
            _sendNames[transfer.TransferId] = names;
            if (queue)
            {
                // TryAdd keeps the first paths and time stored for a job, so later devices of a
                // multi-device send leave them as they are.
                _jobPaths.TryAdd(jobId, ([.. paths], BeamTime.Now()));
            }
            else
            {
                // Transfers outside the queue are marked one-time instead of getting job paths.
                _oneTime.Add(transfer.TransferId);
            }
        }
        Report(transfer);
        Recompute();
        Attempt(transfer, 0);
        return transfer.TransferId;
    }

    /// <summary>
    /// One place every transfer report goes through.  The queue and the device's counters are
    /// refreshed only when the transfer is new or its state changed; the history records every
    /// report.
    /// </summary>
    private void Report(TransferInfo t)
    {
        // before is the stored state for this id, read before OnTransfer is raised, or null for a
        // new transfer. A null always differs from the new state, so a new transfer triggers the
        // refreshes.
        var before = Transfers.FirstOrDefault(x => x.TransferId == t.TransferId)?.State;
        OnTransfer(t);
        if (t.JobId != null && before != t.State)
        {
            EmitQueue();
        }
        if (before != t.State)
        {
            Recompute();
        }
        RecordHistory(t, before);
        // Guest transfers reach GuestTransferEnded on every state change, not only on final
        // states.
        if (t.Guest && before != t.State)
        {
            GuestTransferEnded(t);
        }
    }

    private void EmitQueue()
    {
        // Publishes the rebuilt job list and a fresh device snapshot together.
        OnQueue(BuildJobs());
        OnDevices(DevicesSnapshot());
    }

    private IReadOnlyList<QueueJob> BuildJobs()
    {
        // Transfers is read once before taking Gate. Each job id gives one job, and its entry,
        // file and byte figures come from the first transfer in the group.
        var transfers = Transfers;
        lock (Gate)
        {
            return [.. transfers.Where(t => t.JobId != null).GroupBy(t => t.JobId!).Select(g =>
            {
                // With no stored paths for the job, the paths are empty and the creation time is
                // the earliest StartedAt in the group.
                var (paths, created) = _jobPaths.TryGetValue(g.Key, out var stored)
                    ? stored : ((IReadOnlyList<string>)[], g.Min(x => x.StartedAt));
                var first = g.First();
                return new QueueJob
                {
                    JobId = g.Key, CreatedAt = created, Paths = paths,
                    EntryCount = first.EntryCount, FileCount = first.FileCount,
                    TotalBytes = first.TotalBytes,
                    Destinations = [.. g],
                };
            })];
        }
    }

    public override Task<SendResult> SendToAsync(IReadOnlyList<string> deviceIds, IReadOnlyList<string> paths, bool queue = true, CancellationToken ct = default)
    {
        EnsureReady();
        // Duplicate ids collapse, so a device listed twice gets one transfer.
        var ids = deviceIds.Distinct().ToArray();
        if (ids.Length == 0)
        {
            throw Invalid("no device given");
        }
        foreach (var id in ids)
        {
            // Every name is checked first, so an unknown name fails the send as a whole.
            Device(id);
        }
        var jobId = NewHexId();
        // All devices share one job id. Paths are validated in StartSend, so a bad path throws for
        // the first device before any transfer starts.
        var started = ids.Select(id => StartSend(id, paths, jobId, queue)).ToArray();
        // The id of the transfer started for the first device.
        return Task.FromResult(new SendResult { TransferId = started[0], TransferIds = started, JobId = queue ? jobId : null });
    }

    public override Task RemoveTransferAsync(string transferId, CancellationToken ct = default)
    {
        EnsureReady();
        // Only ended transfers can be removed. EmitQueue then republishes the queue and devices
        // without the row.
        if (!Transfer(transferId).IsFinal)
        {
            throw Invalid("this transfer has not ended");
        }
        RemoveTransferRow(transferId);
        EmitQueue();
        return Task.CompletedTask;
    }
}
