/*
 * Data holders filled from parsed API JSON through static FromJson methods. These read every field
 * through the Json accessors, so missing or null members fall back to defaults instead of failing.
 * ProxyNode also derives display text and decides whether the client can use a node's protocol.
 */
namespace BRIVIREX {
    /// <summary>从 API 返回的节点模型。</summary>
    internal sealed class ProxyNode {
        public int Id;
        public string Name;
        public string Host;
        public int Port;
        public string Protocol;   // socks5 / vmess
        public string Country;
        public string City;
        public string Flag;
        public int LatencyMs;
        public int LoadPercent;
        public int BandwidthMbps;
        public bool IsVip;
        public bool Exclusive;
        public string GroupName;
        // SOCKS5 上游认证
        public string AuthUser;
        public string AuthPass;
        public string Extra;

        public string Region {
            get {
                // Joins flag, country and city with spaces and trims the result, e.g. an empty
                // flag and city with country JP gives "JP".
                string r = ((Flag == null ? "" : Flag) + " " + (Country == null ? "" : Country) + " " + (City == null ? "" : City)).Trim();
                // When all three are empty, it falls back to host:port.
                return r.Length > 0 ? r : (Host + ":" + Port);
            }
        }

        public bool Supported {
            get {
                // A null protocol counts as socks5, and the comparison ignores case.
                string p = (Protocol == null ? "socks5" : Protocol.ToLowerInvariant());
                if (p == "socks5" || p == "socks") return true;
                // vmess, vless and trojan are usable only while XrayEngine.Available is true; any
                // other protocol name is unsupported.
                if (p == "vmess" || p == "vless" || p == "trojan") return XrayEngine.Available;
                return false;
            }
        }

        public string ProtocolLabel {
            // Null or empty shows SOCKS5; otherwise it shows the raw value upper-cased, e.g. vless
            // becomes VLESS.
            get { return string.IsNullOrEmpty(Protocol) ? "SOCKS5" : Protocol.ToUpperInvariant(); }
        }

        /// <summary>
        /// Port defaults to 1080 and protocol to socks5 when absent; a null or non-object input
        /// yields a node made entirely of defaults.
        /// </summary>
        public static ProxyNode FromJson(object o) {
            return new ProxyNode {
                Id = Json.Int32(o, "id", 0),
                Name = Json.Str(o, "name", ""),
                Host = Json.Str(o, "host", ""),
                Port = Json.Int32(o, "port", 1080),
                Protocol = Json.Str(o, "protocol", "socks5"),
                Country = Json.Str(o, "country", ""),
                City = Json.Str(o, "city", ""),
                Flag = Json.Str(o, "flag", ""),
                LatencyMs = Json.Int32(o, "latency_ms", 0),
                LoadPercent = Json.Int32(o, "load_percent", 0),
                BandwidthMbps = Json.Int32(o, "bandwidth_mbps", 0),
                IsVip = Json.Bool(o, "is_vip", false),
                Exclusive = Json.Bool(o, "exclusive", false),
                GroupName = Json.Str(o, "group_name", ""),
                AuthUser = Json.Str(o, "auth_user", ""),
                AuthPass = Json.Str(o, "auth_pass", ""),
                Extra = Json.Str(o, "extra", ""),
            };
        }
    }

    internal sealed class UserInfo {
        public int Id;
        public string Username;
        public string Email;
        public int Level;
        public string Status;
        public string ExpireAt;
        public int MaxDevices;
        public string CreatedAt;

        /// <summary>
        /// Timestamps are kept as the raw strings from the server and are not parsed.
        /// </summary>
        public static UserInfo FromJson(object o) {
            return new UserInfo {
                Id = Json.Int32(o, "id", 0),
                Username = Json.Str(o, "username", ""),
                Email = Json.Str(o, "email", ""),
                Level = Json.Int32(o, "level", 0),
                Status = Json.Str(o, "status", ""),
                ExpireAt = Json.Str(o, "expire_at", ""),
                MaxDevices = Json.Int32(o, "max_devices", 0),
                CreatedAt = Json.Str(o, "created_at", ""),
            };
        }
    }

    internal sealed class Announcement {
        public string Title;
        public string Content;
        public string Level;
        public bool Pinned;
        public string PublishedAt;

        public static Announcement FromJson(object o) {
            return new Announcement {
                Title = Json.Str(o, "title", ""),
                Content = Json.Str(o, "content", ""),
                Level = Json.Str(o, "level", "info"),
                Pinned = Json.Bool(o, "pinned", false),
                PublishedAt = Json.Str(o, "published_at", ""),
            };
        }
    }
}
