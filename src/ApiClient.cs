/*
 * Sends JSON-over-HTTP calls to one endpoint, where the route travels as the r query parameter,
 * and unwraps a reply envelope of code, message and data. Get, Post and PostForm only build the
 * URL and body. All of them funnel into Request, which adds timestamp, nonce, optional signature
 * and bearer headers, performs the call, parses the reply with Json, and then either returns the
 * data member or throws ApiException. SignSecret and Token are public mutable state read on every
 * request, so setting them changes all later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace BRIVIREX {
    /// <summary>
    /// Code holds the server's envelope code, or -1 when the failure happened before any code could
    /// be read: network error, empty reply or unparseable reply.
    /// </summary>
    internal sealed class ApiException : Exception {
        public int Code;
        public ApiException(int code, string message) : base(message) { Code = code; }
    }

    /// <summary>通用 API 客户端：封装签名、Token、JSON 请求。</summary>
    internal sealed class ApiClient {
        public const string DefaultBaseUrl = "https://www.service.example/proxy/api/v1/index.php";
        public const string AppKeyConst = "YOUR_APP_KEY";
        private const int TimeoutMs = 20 * 1000;

        /// <summary>
        /// The static constructor sets the process-wide protocol to TLS 1.2 before the first
        /// request; if setting it fails, the failure is swallowed so the class still loads.
        /// </summary>
        static ApiClient() {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch (Exception) { }
        }

        public string BaseUrl;
        /// <summary>
        /// Empty means requests go out unsigned; when set, it is the HMAC key used by Sign.
        /// </summary>
        public string SignSecret = "";
        /// <summary>
        /// Sent only on calls made with auth true, and only when non-empty.
        /// </summary>
        public string Token = "";

        public ApiClient(string baseUrl) {
            BaseUrl = string.IsNullOrEmpty(baseUrl) ? DefaultBaseUrl : baseUrl;
        }

        public object Get(string route, Dictionary<string, string> query, bool auth) {
            // The route and each query pair are escaped separately, e.g. version/check becomes
            // r=version%2Fcheck, but Sign receives the unescaped route.
            string url = BaseUrl + "?r=" + Uri.EscapeDataString(route);
            if (query != null) {
                foreach (var kv in query)
                    url += "&" + Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value);
            }
            return Request("GET", route, url, "", auth);
        }

        public object Post(string route, string body, bool auth) {
            string url = BaseUrl + "?r=" + Uri.EscapeDataString(route);
            return Request("POST", route, url, body, auth);
        }

        /// <summary>
        /// Builds a flat JSON object by hand in which every value is a quoted string, so numeric
        /// fields such as up_bytes arrive as strings; fields must not be null.
        /// </summary>
        public object PostForm(string route, Dictionary<string, string> fields, bool auth) {
            var sb = new StringBuilder();
            sb.Append("{");
            bool first = true;
            foreach (var kv in fields) {
                if (!first) sb.Append(",");
                first = false;
                sb.Append("\"").Append(Json.Escape(kv.Key)).Append("\":\"").Append(Json.Escape(kv.Value)).Append("\"");
            }
            sb.Append("}");
            return Post(route, sb.ToString(), auth);
        }

        private object Request(string method, string route, string url, string body, bool auth) {
            // Unix time in whole seconds; it goes into a header and into the signature together
            // with the nonce, so both are computed before Sign.
            string ts = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
            string nonce = Guid.NewGuid().ToString("N").Substring(0, 16);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            req.Accept = "application/json";
            req.UserAgent = "BRIVIREX-Windows/" + AppConst.VersionName;
            req.Headers["X-Api-Key"] = AppConst.AppKey;
            req.Headers["X-Timestamp"] = ts;
            req.Headers["X-Nonce"] = nonce;
            if (!string.IsNullOrEmpty(SignSecret)) {
                req.Headers["X-Signature"] = Sign(method, route, ts, nonce, body);
            }
            if (auth && !string.IsNullOrEmpty(Token)) {
                req.Headers["Authorization"] = "Bearer " + Token;
            }

            string text;
            try {
                // Only POST writes a body; GET sends none, and Sign hashes the empty body it
                // passed in.
                if (method == "POST") {
                    byte[] data = Encoding.UTF8.GetBytes(body == null ? "" : body);
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = data.Length;
                    using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                using (var resp = req.GetResponse()) {
                    text = ReadAll(resp);
                }
            } catch (WebException ex) {
                // HTTP error statuses still carry a body, so that body is read and judged by its
                // envelope code like a normal reply; only failures with no response become code
                // -1.
                if (ex.Response != null) { text = ReadAll(ex.Response); }
                else throw new ApiException(-1, "网络异常：" + ex.Message);
            }

            if (string.IsNullOrEmpty(text)) throw new ApiException(-1, "服务器返回为空");
            object root;
            try { root = Json.Parse(text); } catch (Exception) { throw new ApiException(-1, "返回内容无法解析：" + text.Substring(0, Math.Min(80, text.Length))); }
            // A missing or non-numeric code counts as -1, so only an explicit code 0 is treated as
            // success.
            int code = Json.Int32(root, "code", -1);
            if (code != 0)
                throw new ApiException(code, Json.Str(root, "message", "请求失败(" + code + ")"));
            var dict = Json.AsDict(root);
            // A successful reply with no data member, or with a non-object root, returns null
            // rather than throwing, so callers must handle null.
            if (dict == null || !dict.ContainsKey("data")) return null;
            return dict["data"];
        }

        private static string ReadAll(WebResponse resp) {
            using (var stream = resp.GetResponseStream()) {
                if (stream == null) return "";
                using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                    return reader.ReadToEnd();
                }
            }
        }

        private string Sign(string method, string route, string ts, string nonce, string body) {
            // The method, route, timestamp, nonce and body are joined with newlines, e.g.
            // GET\nnodes\n<ts>\n<nonce>\n for a bodyless GET. The hash is rendered as 64 lowercase
            // hex characters.
            string canonical = method.ToUpperInvariant() + "\n" + route + "\n" + ts + "\n" + nonce + "\n" + (body == null ? "" : body);
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SignSecret))) {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical));
                var sb = new StringBuilder();
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // ---- 具体业务方法 ----

        public object Config() {
            return Get("config", null, false);
        }

        public object Login(string username, string password, string deviceId) {
            var f = new Dictionary<string, string>();
            f["username"] = username;
            f["password"] = password;
            f["device_id"] = deviceId;
            // The device fields come from the local machine; android_ver carries the Windows
            // version string.
            f["device_name"] = Environment.MachineName;
            f["model"] = "Windows PC";
            f["android_ver"] = Environment.OSVersion.VersionString;
            f["app_ver"] = AppConst.VersionName;
            return PostForm("auth/login", f, false);
        }

        public object Bootstrap(int versionCode) {
            var q = new Dictionary<string, string>();
            q["version_code"] = versionCode.ToString();
            q["channel"] = "default";
            return Get("bootstrap", q, true);
        }

        public object Nodes() {
            return Get("nodes", null, true);
        }

        public object Announcements(int limit) {
            var q = new Dictionary<string, string>();
            q["limit"] = limit.ToString();
            return Get("announcements", q, true);
        }

        public object VersionCheck(int versionCode) {
            var q = new Dictionary<string, string>();
            q["version_code"] = versionCode.ToString();
            q["channel"] = "windows";
            return Get("version/check", q, false);
        }

        /// <summary>
        /// The reply data is discarded, but a failed call still throws ApiException to the caller.
        /// </summary>
        public void Heartbeat(long upDelta, long downDelta) {
            var f = new Dictionary<string, string>();
            f["app_ver"] = AppConst.VersionName;
            f["up_bytes"] = upDelta.ToString();
            f["down_bytes"] = downDelta.ToString();
            PostForm("device/heartbeat", f, true);
        }
    }
}
