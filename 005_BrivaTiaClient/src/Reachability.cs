namespace BrivaTia.Client;

    /// <summary>
    /// What reaching this device would cost — stated in connections, never in physics.
    /// </summary>
    public sealed record DeviceReachability
    {
        public string DeviceId { get; init; } = "";
        public Reachability State { get; init; }
        /// <summary>Which of the device's paths produced the state.</summary>
        public PathKind? Path { get; init; }
        public bool Live { get; init; }

        /// <summary>
        /// A LAN path carries its transfer on the LAN; any other path crosses the internet.
        /// </summary>
        public static Reachability Of(PathKind path)
        {
            // Only a LAN path maps to local; Unknown falls to the internet case as well.
            return path switch
            {
                PathKind.Lan => Reachability.LocalDirect,
                _ => Reachability.InternetDirect,
            };
        }

        /// <summary>
        /// What kind of path an address is. Loopback, private IPv4, link-local and unique-local
        /// addresses count as LAN; any other address is a direct IPv4 or IPv6 path.
        /// </summary>
        /// <returns>Unknown for an address that does not parse, so such a path is not claimed usable at all.</returns>
        public static PathKind KindOf(string address)
        {
            // Accepts a bare address or one with a port; a host name does not parse and yields
            // Unknown.
            if (!System.Net.IPEndPoint.TryParse(address, out var endpoint))
                return PathKind.Unknown;
            // An IPv4 address written in IPv6 form is unwrapped first, so the IPv4 range checks
            // below still apply to it rather than the IPv6 prefix test.
            var ip = endpoint.Address.IsIPv4MappedToIPv6 ? endpoint.Address.MapToIPv4() : endpoint.Address;
            if (System.Net.IPAddress.IsLoopback(ip))
                return PathKind.Lan;
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                var b = ip.GetAddressBytes();
                var lan = b[0] == 10
                    || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                    || (b[0] == 192 && b[1] == 168)
                    || (b[0] == 169 && b[1] == 254);
                return lan ? PathKind.Lan : PathKind.Ipv4Direct;
            }
            var v6 = ip.GetAddressBytes();
            // The first 16 bits as one number; fe80::1 gives 0xFE80, and masking with 0xFFC0 keeps
            // the top ten bits for the /10 test.
            var first = v6[0] << 8 | v6[1];
            var local = (first & 0xFFC0) == 0xFE80           // fe80::/10 link-local
                || (first & 0xFE00) == 0xFC00;               // fc00::/7  ULA
            return local ? PathKind.Lan : PathKind.Ipv6Direct;
        }
    }

    public sealed record QueueJob
    {
        public string JobId { get; init; } = "";
        public long CreatedAt { get; init; }
        public long? ExpiresAt { get; init; }
        public IReadOnlyList<string> Paths { get; init; } = [];
        public int EntryCount { get; init; }
        public int FileCount { get; init; }
        public long TotalBytes { get; init; }
        public bool ContentPinned { get; init; }
        /// <summary>What landed here — [TransferInfo.Kind]; older rows with no stored kind are files.</summary>
        public TransferKind Kind { get; init; } = TransferKind.Files;
        /// <summary>
        /// Set for a transfer that came off the wire rather than out of this device.
        /// </summary>
        public TransferOrigin? Origin { get; init; }
        public IReadOnlyList<TransferInfo> Destinations { get; init; } = [];
        /// <summary>
        /// The last part of each path, in the order they were chosen, empty ones left out.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public IReadOnlyList<string> TopLevelNames => Paths
            .Select(TransferNames.LastPart)
            .Where(n => n.Length > 0)
            .ToArray();
    }
