/*
 * Implements device repair and settings updates for the fake beam service. RepairAsync requires
 * exactly one way to reach the other device and passes it to the matching pairing call or
 * pairing-mode call. When that call returns a pairing id, the stored pairing is marked, under
 * Gate, as a repair of the given device. UpdateSettingsAsync builds a new settings record from
 * immutable copies inside Gate, checking and normalizing each field the change supplies, and
 * assigns it to _settings once at the end. After the lock is released it raises status,
 * port-mapping, history-pruning and nearby follow-ups.
 */
namespace BrivaTia.Client;

public sealed partial class FakeBeamService : BeamServiceBase
{
    public override async Task<RepairResult> RepairAsync(string deviceId, RepairWay way, CancellationToken ct)
    {
        EnsureReady();
        Device(deviceId);
        // Counts how many of the five fields are non-null. For example, Invitation plus Code gives
        // 2 and throws, and nothing set gives 0 and throws. Seconds and InvitationAddresses are
        // not counted; in this method they are read only in the Mode branch.
        if (new object[] { way.Invitation, way.Addresses, way.ShortId, way.Code, way.Mode }.Count(x => x != null) != 1)
        {
            throw Invalid("give exactly one way to reach the other device");
        }

        // Only the four direct branches assign this. It stays null for every Mode case, including
        // create_code, so the repair marking below runs only after a direct pairing.
        string pairingId = null;
        RepairResult result;
        // The "is { } x" pattern tests for non-null and binds the value in one step.
        if (way.Invitation is { } invitationText)
        {
            result = new RepairResult { PairingId = pairingId = await PairWithInvitationAsync(invitationText, ct) };
        }
        else if (way.Addresses is { } addresses)
        {
            result = new RepairResult { PairingId = pairingId = await PairWithAddressAsync(addresses, ct) };
        }
        else if (way.ShortId is { } shortId)
        {
            result = new RepairResult { PairingId = pairingId = await PairWithNearbyAsync(shortId, ct) };
        }
        else if (way.Code is { } code)
        {
            result = new RepairResult { PairingId = pairingId = await PairWithCodeAsync(code, ct) };
        }
        else
        {
            // The device is recorded before the switch, so it stays set even when the mode is
            // unknown and the default case throws.
            _repairNext = deviceId;
            switch (way.Mode)
            {
                case "open":
                    result = new RepairResult { Seconds = await OpenPairingAsync(way.Seconds, ct) };
                    break;
                case "create_invitation":
                    // The invitation's text and lifetime are copied into the result. Its PairingId
                    // is left unset.
                    Invitation created = await CreateInvitationAsync(way.Seconds, way.InvitationAddresses, ct);
                    result = new RepairResult
                    {
                        InvitationText = created.Text,
                        Seconds = created.Seconds
                    };
                    break;
                case "create_code":
                    result = new RepairResult { PairingId = (await CreatePairingCodeAsync(ct)).PairingId };
                    break;
                default:
                    throw Invalid("unknown mode");
            }
        }

        // Skipped whenever no pairing id came back, as in every Mode case.
        if (pairingId != null)
        {
            // _pairings is read under the same Gate that protects the settings.
            lock (Gate)
            {
                // If the pairing is no longer in the map, the mark is silently skipped and the
                // result is still returned.
                if (_pairings.TryGetValue(pairingId, out FakePairing pairing))
                {
                    pairing.RepairOf = deviceId;
                }
            }
        }

        return result;
    }

    public override async Task<BeamSettings> UpdateSettingsAsync(SettingsChange change, CancellationToken ct)
    {
        EnsureReady();
        // Awaited before the lock, because C# does not allow await inside a lock statement.
        await Delay(60, ct);
        bool mappingChanged = false;
        bool lanChanged;
        BeamSettings updated;
        lock (Gate)
        {
            // o starts as the current settings, and each step replaces it with a "with" copy. A
            // throw at any step leaves _settings unchanged, because it is assigned only at the end
            // of the lock.
            BeamSettings o = _settings;
            if (change.DeviceName != null)
            {
                string name = new string(change.DeviceName.Trim().Where(c => !char.IsControl(c)).ToArray());
                if (name.Length == 0)
                {
                    throw Invalid("the device name is empty");
                }

                // Longer names are cut to their first 64 UTF-16 characters rather than rejected.
                o = o with
                {
                    DeviceName = (name.Length > 64) ? name.Substring(0, 64) : name
                };
            }

            if (change.ListenPort is int port)
            {
                // Port 0 is accepted, along with the full 16-bit range.
                if (port < 0 || port > 65535)
                {
                    throw Invalid("\"listen_port\" must be 0 to 65535");
                }

                o = o with
                {
                    ListenPort = port
                };
            }

            if (change.ApprovalWindowSecs is int approvalWindow)
            {
                // Out-of-range values are clamped, not rejected: 5 becomes 15 and 1000 becomes
                // 300.
                o = o with
                {
                    ApprovalWindowSecs = Math.Clamp(approvalWindow, 15, 300)
                };
            }

            // The clear flag takes priority; DownloadDir is ignored whenever it is set.
            if (change.ClearDownloadDir)
            {
                o = o with
                {
                    DownloadDir = null
                };
            }
            else if (change.DownloadDir != null)
            {
                if (!Path.IsPathFullyQualified(change.DownloadDir))
                {
                    throw Invalid("the download folder must be an absolute path");
                }

                // GetFullPath resolves ".." segments and the trailing separators are trimmed, so
                // "C:\Downloads\..\Inbox\" is stored as "C:\Inbox".
                string fullPath = Path.GetFullPath(change.DownloadDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // A root path trims to something unusable: "C:\" becomes "C:", which is not fully
                // qualified, and "/" becomes empty. Either way the input as given is stored
                // instead.
                o = o with
                {
                    DownloadDir = (fullPath.Length > 0 && Path.IsPathFullyQualified(fullPath)) ? fullPath : change.DownloadDir
                };
            }

            if (change.LanVisible is bool lanVisible)
            {
                o = o with
                {
                    LanVisible = lanVisible
                };
            }

            // A null LanBrowse means browsing follows LanVisible, as the comparison near the end
            // of the lock reads it.
            if (change.LanBrowseFollowsVisible)
            {
                o = o with
                {
                    LanBrowse = null
                };
            }
            else if (change.LanBrowse is bool lanBrowse)
            {
                o = o with
                {
                    LanBrowse = lanBrowse
                };
            }

            if (change.CollisionRule is CollisionRule collisionRule)
            {
                // Unset is a valid enum value but is not accepted as a setting.
                if (collisionRule == CollisionRule.Unset)
                {
                    throw Invalid("\"collision_rule\" must be rename, skip or overwrite");
                }

                o = o with
                {
                    CollisionRule = collisionRule
                };
            }

            if (change.PreserveMtime is bool preserveMtime)
            {
                o = o with
                {
                    PreserveMtime = preserveMtime
                };
            }

            if (change.ClearSendLimit)
            {
                o = o with
                {
                    SendLimitBps = null
                };
            }
            else if (change.SendLimitBps is long sendLimit)
            {
                // A positive limit has a floor of 8192: 1000 becomes 8192 and 50000 stays 50000.
                // Zero or a negative value removes the limit, the same as the clear flag.
                o = o with
                {
                    SendLimitBps = (sendLimit > 0) ? Math.Max(8192L, sendLimit) : null
                };
            }

            if (change.ClearReceiveLimit)
            {
                o = o with
                {
                    ReceiveLimitBps = null
                };
            }
            else if (change.ReceiveLimitBps is long receiveLimit)
            {
                // Same rule as the send limit: values below 8192 are raised, and zero or below
                // clears the limit.
                o = o with
                {
                    ReceiveLimitBps = (receiveLimit > 0) ? Math.Max(8192L, receiveLimit) : null
                };
            }

            if (change.MaxParallelTransfers is int maxParallel)
            {
                // Unlike the approval window, out-of-range values throw instead of being clamped.
                if (maxParallel < 1 || maxParallel > 8)
                {
                    throw Invalid("\"max_parallel_transfers\" must be 1 to 8");
                }

                o = o with
                {
                    MaxParallelTransfers = maxParallel
                };
            }

            if (change.KeepPartialOnCancel is bool keepPartial)
            {
                o = o with
                {
                    KeepPartialOnCancel = keepPartial
                };
            }

            if (change.AskBeforeReceiving is bool askBeforeReceiving)
            {
                o = o with
                {
                    AskBeforeReceiving = askBeforeReceiving
                };
            }

            if (change.HistoryTextExcerpt is bool historyTextExcerpt)
            {
                o = o with
                {
                    HistoryTextExcerpt = historyTextExcerpt
                };
            }

            if (change.GuestResumeWindowSecs is int guestResumeWindow)
            {
                // 0 is allowed; anything above 3600 throws.
                if (guestResumeWindow < 0 || guestResumeWindow > 3600)
                {
                    throw Invalid("\"guest_resume_window_secs\" must be 0 to 3600");
                }

                o = o with
                {
                    GuestResumeWindowSecs = guestResumeWindow
                };
            }

            if (change.AutoAcceptTrusted is bool autoAcceptTrusted)
            {
                o = o with
                {
                    AutoAcceptTrusted = autoAcceptTrusted
                };
            }

            if (change.AutoAcceptText is bool autoAcceptText)
            {
                o = o with
                {
                    AutoAcceptText = autoAcceptText
                };
            }

            if (change.OpenFolderAfterReceive is bool openFolder)
            {
                o = o with
                {
                    OpenFolderAfterReceive = openFolder
                };
            }

            if (change.NoAutoAcceptMaxBytes)
            {
                o = o with
                {
                    AutoAcceptMaxBytes = null
                };
            }
            else if (change.AutoAcceptMaxBytes is long maxBytes)
            {
                // Zero and negatives throw here, whereas the rate limits treat them as "no limit".
                // Only the No… flag clears this value.
                if (maxBytes <= 0)
                {
                    throw Invalid("\"auto_accept_max_bytes\" must be more than 0, or null");
                }

                o = o with
                {
                    AutoAcceptMaxBytes = maxBytes
                };
            }

            if (change.NoAutoAcceptBudgetBytes)
            {
                o = o with
                {
                    AutoAcceptBudgetBytes = null
                };
            }
            else if (change.AutoAcceptBudgetBytes is long budgetBytes)
            {
                if (budgetBytes <= 0)
                {
                    throw Invalid("\"auto_accept_budget_bytes\" must be more than 0, or null");
                }

                o = o with
                {
                    AutoAcceptBudgetBytes = budgetBytes
                };
            }

            // mappingChanged is set only when the value actually differs, so resending the current
            // value triggers no port-mapping follow-up.
            if (change.PortMappingEnabled is bool portMapping && portMapping != o.PortMappingEnabled)
            {
                o = o with
                {
                    PortMappingEnabled = portMapping
                };
                mappingChanged = true;
            }

            string checkInterval = change.CheckInterval;
            if (checkInterval != null)
            {
                // Compared with exact, case-sensitive strings, so "1H" is rejected.
                if (checkInterval != "10m" && checkInterval != "1h" && checkInterval != "12h" && checkInterval != "24h")
                {
                    throw Invalid("\"check_interval\" must be 10m, 1h, 12h or 24h");
                }

                o = o with
                {
                    CheckInterval = checkInterval
                };
            }

            string queueRetention = change.QueueRetention;
            if (queueRetention != null)
            {
                if (!(queueRetention == "until_delivered" || queueRetention == "24h" || queueRetention == "7d" || queueRetention == "30d"))
                {
                    throw Invalid("\"queue_retention\" must be until_delivered, 24h, 7d or 30d");
                }

                o = o with
                {
                    QueueRetention = queueRetention
                };
            }

            string historyRetention = change.HistoryRetention;
            if (historyRetention != null)
            {
                // The accepted values come from HistoryRetention.All, not from the literal list in
                // the message.
                if (!HistoryRetention.All.Contains(historyRetention))
                {
                    throw Invalid("\"history_retention\" must be off, 7d, 30d, 90d or forever");
                }

                // Confirmation is needed only when switching to "off" from another value while
                // history entries exist. Staying off, or having an empty history, needs no
                // confirmation.
                if (historyRetention == "off" && o.HistoryRetention != "off" && !change.HistoryClearConfirmed && _history.Count > 0)
                {
                    throw Invalid("switching the history off deletes it: send history_clear_confirmed");
                }

                o = o with
                {
                    HistoryRetention = historyRetention
                };
            }

            if (change.PairingServiceEnabled is bool pairingServiceEnabled)
            {
                o = o with
                {
                    PairingServiceEnabled = pairingServiceEnabled
                };
            }

            if (change.ClearPairingServiceUrl)
            {
                o = o with
                {
                    PairingServiceUrl = null
                };
            }
            else
            {
                string url = change.PairingServiceUrl;
                if (url != null)
                {
                    bool local = url.StartsWith("ws://127.0.0.1", StringComparison.OrdinalIgnoreCase) || url.StartsWith("ws://[::1]", StringComparison.Ordinal) || url.StartsWith("ws://localhost", StringComparison.OrdinalIgnoreCase);
                    if (!url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase) && !local)
                    {
                        throw Invalid("the pairing service address must start with wss://");
                    }

                    o = o with
                    {
                        PairingServiceUrl = url
                    };
                }
            }

            if (change.ClearReflectorAddress)
            {
                o = o with
                {
                    ReflectorAddress = null
                };
            }
            else
            {
                // The reflector address is stored as given, without a format check.
                string reflector = change.ReflectorAddress;
                if (reflector != null)
                {
                    o = o with
                    {
                        ReflectorAddress = reflector
                    };
                }
            }

            if (change.InternetReachable is bool internetReachable)
            {
                o = o with
                {
                    InternetReachable = internetReachable
                };
            }

            // Browsing is compared by its effective value. For example, going from LanBrowse null
            // with LanVisible true to LanBrowse true keeps browsing on, so if LanVisible is also
            // unchanged lanChanged stays false.
            lanChanged = o.LanVisible != _settings.LanVisible
                || (o.LanBrowse ?? o.LanVisible) != (_settings.LanBrowse ?? _settings.LanVisible);
            // The only write to _settings. updated keeps this snapshot for the work done after the
            // lock.
            _settings = (updated = o);
        }

        // Notifications use the local snapshot, outside the lock, so they reflect this call's
        // result even if another update follows.
        NoteSettings(updated);
        OnStatus(CurrentStatus());
        if (mappingChanged)
        {
            // Turning mapping on starts a simulated mapping. Turning it off reports an Off state
            // carrying the current listen port.
            if (updated.PortMappingEnabled)
            {
                SimulatePortMapping(_o.PortMappingOutcome, false, null);
            }
            else
            {
                OnPortMapping(new PortMapping
                {
                    State = PortMappingState.Off,
                    InternalPort = updated.ListenPort
                });
            }
        }

        // Runs after every successful update, not only when HistoryRetention changes.
        PruneHistory();
        if (lanChanged)
        {
            // When the device stops being visible, the nearby list is reported as empty. Otherwise
            // Run(ob) is called, including when only the effective browse value changed.
            if (!updated.LanVisible)
            {
                OnNearby(Array.Empty<NearbyDevice>());
            }
            else
            {
                Run(ob);
            }
        }

        return updated;
    }
}
