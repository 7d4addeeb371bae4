/*
 * Tests JSON parsing and model defaults on their own, then drives the client end to end against
 * the stub services: API error mapping, the self-test run, login, connecting through SOCKS and
 * core nodes, refusal cases, failed tunnels and ping. ClientTests shares one Stubs fixture through
 * the "stubs" collection, and most tests work a real MainForm by clicking its buttons and pumping
 * messages with Stubs.Pump. Node indices follow the stub server's list: 0 and 1 are SOCKS nodes, 2
 * goes through the core, 3 has an unsupported protocol.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace BRIVIREX.Tests {
    public class JsonAndModelTests {
        [Fact]
        public void ParseAndEscape() {
            var list = Json.AsList(Json.Parse(" [1, {\"a\" : \"\\u4e2d\"}, true, null] "));
            Assert.Equal(4, list.Count);
            Assert.Equal(1.0, list[0]);
            Assert.Equal(true, list[2]);
            Assert.Equal("中", Json.Str(list[1], "a", null));
            string text = "a\"b\\c\n\t中";
            // Escape must round-trip quotes, backslashes, control characters and non-ASCII text
            // through Parse.
            Assert.Equal(text, Json.Parse("\"" + Json.Escape(text) + "\""));
        }

        [Fact]
        public void FromJsonDefaults() {
            // A null port falls back to 1080, a missing protocol to "socks5", and a numeric 1
            // counts as true for is_vip.
            var node = ProxyNode.FromJson(Json.Parse("{\"port\":null,\"is_vip\":1}"));
            Assert.Equal(1080, node.Port);
            Assert.Equal("socks5", node.Protocol);
            Assert.True(node.IsVip);
            Assert.Equal("info", Announcement.FromJson(Json.Parse("{\"level\":null}")).Level);
            // FromJson accepts null and yields empty strings.
            Assert.Equal("", UserInfo.FromJson(null).Username);
        }

        [Fact]
        public void RegionAndProtocolLabel() {
            // Flag and city are joined by two spaces; without them Region falls back to host:port.
            Assert.Equal("X  Y", new ProxyNode { Flag = "X", City = "Y" }.Region);
            Assert.Equal("h:1", new ProxyNode { Host = "h", Port = 1 }.Region);
            // An empty protocol labels as SOCKS5; others are upper-cased.
            Assert.Equal("SOCKS5", new ProxyNode { Protocol = "" }.ProtocolLabel);
            Assert.Equal("VMESS", new ProxyNode { Protocol = "vmess" }.ProtocolLabel);
        }
    }

    [Collection("stubs")]
    public class ClientTests {
        private static readonly byte[] Payload = Encoding.ASCII.GetBytes("hello");
        private readonly Stubs stubs;

        public ClientTests(Stubs stubs) { this.stubs = stubs; }

        private void ConnectAndEcho(MainForm form, int node) {
            // Clicking connect starts the local proxy synchronously, so the SOCKS request can
            // follow at once.
            form.nodeList.Items[node].Selected = true;
            form.connectButton.PerformClick();
            byte[] echoed;
            // Reply status 0 means the tunnel is up; the echo listener returns the five bytes
            // unchanged.
            Assert.Equal(0, Stubs.Socks(stubs.EchoPort, Payload, out echoed));
            Assert.Equal(Payload, echoed);
        }

        [Fact]
        public void SupportedFollowsProtocolAndXrayCore() {
            Assert.True(new ProxyNode().Supported);
            Assert.True(new ProxyNode { Protocol = "SOCKS" }.Supported);
            Assert.False(new ProxyNode { Protocol = "shadowsocks" }.Supported);
            Assert.True(new ProxyNode { Protocol = "vmess" }.Supported);
            string dir = Program.AppDir;
            // Program.AppDir is static and shared, so it is pointed at an empty temp folder
            // without xray.exe and restored in finally.
            Program.AppDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try { Assert.False(new ProxyNode { Protocol = "vmess" }.Supported); } finally { Program.AppDir = dir; }
        }

        [Fact]
        public void ServerErrorsComeBackAsApiException() {
            var api = new ApiClient(stubs.ApiUrl);
            // Later calls need the signing secret from Config first.
            api.SignSecret = Json.Str(api.Config(), "sign_secret", "");
            var refused = Assert.Throws<ApiException>(() => api.Login("demo", "wrong", "device"));
            Assert.Equal(1001, refused.Code);
            Assert.Equal("用户名或密码错误", refused.Message);
            var noToken = Assert.Throws<ApiException>(() => api.Nodes());
            Assert.Equal(401, noToken.Code);
            Assert.Equal("未登录或登录已失效", noToken.Message);
            // A port with nothing listening yields code -1 instead of a server code.
            var unreachable = Assert.Throws<ApiException>(() => new ApiClient("http://127.0.0.1:11090/").Login("demo", "demo123", "device"));
            Assert.Equal(-1, unreachable.Code);
        }

        [Fact]
        public void SelfTestWritesThreeOkLines() {
            string exe = typeof(MainForm).Assembly.Location;
            // Runs the built assembly as its own process with APP_SELFTEST set, waits up to 60 s,
            // then reads app-selftest.txt beside the executable, which must hold exactly the three
            // lines OnShown logs.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["APP_SELFTEST"] = "1";
            using (var p = Process.Start(psi)) Assert.True(p.WaitForExit(60000));
            Assert.Equal(new[] { "window: ok", "config: ok", "version check: ok" },
                File.ReadAllLines(Path.Combine(Path.GetDirectoryName(exe), "app-selftest.txt")));
        }

        [Fact]
        public void LoginShowsAccountNodesAndAnnouncements() {
            var form = Stubs.LogIn("demo123");
            try {
                Assert.StartsWith("账号：demo ", form.accountLabel.Text);
                Assert.Equal(4, form.nodeList.Items.Count);
                // Column 7 is the mark column built in Reload.
                Assert.Equal("不支持", form.nodeList.Items[3].SubItems[7].Text);
                Assert.Equal("VIP 独享", form.nodeList.Items[2].SubItems[7].Text);
                string text = form.announceBox.Text;
                // The pinned announcement comes first and the others keep the server's order.
                Assert.StartsWith("[置顶] [warning] 节点维护通知", text);
                Assert.True(text.IndexOf("新节点上线") < text.IndexOf("服务条款更新"));
            } finally { form.Close(); }
        }

        [Fact]
        public void WrongPasswordShowsServerMessage() {
            var form = Stubs.LogIn("wrong");
            try {
                Assert.Equal("用户名或密码错误", form.statusLabel.Text);
                Assert.True(form.loginButton.Visible);
            } finally { form.Close(); }
        }

        [Fact]
        public void ConnectRelaysBytesAndHeartbeatReportsThem() {
            var form = Stubs.LogIn("demo123");
            try {
                ConnectAndEcho(form, 0);
                form.Heartbeat();
                // The API stub prints the heartbeat on its output, which Stubs collects; five
                // bytes each way match the echoed payload.
                Stubs.Pump(() => { lock (stubs.Output) return stubs.Output.Exists(l => l.StartsWith("heartbeat demo up=5 down=5 ")); });
                // The second click disconnects, so the local port must refuse.
                form.connectButton.PerformClick();
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", LocalProxy.Port));
            } finally { form.Close(); }
        }

        [Fact]
        public void VmessNodeConnectsThroughXrayCore() {
            var form = Stubs.LogIn("demo123");
            try {
                ConnectAndEcho(form, 2);
            } finally { form.Close(); }
            // Closing the form disconnects through FormClosing, which stops the core and frees the
            // port.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", LocalProxy.Port));
        }

        [Fact]
        public void ConnectRefusesUnsupportedNodeAndBusyPort() {
            var form = Stubs.LogIn("demo123");
            var busy = new TcpListener(IPAddress.Loopback, LocalProxy.Port);
            try {
                form.nodeList.Items[3].Selected = true;
                form.connectButton.PerformClick();
                Assert.Equal("不支持该节点的协议：SHADOWSOCKS", form.statusLabel.Text);
                // Holding the port with another listener makes LocalProxy.Start throw; the button
                // text shows no proxy was kept.
                busy.Start();
                form.nodeList.Items[0].Selected = true;
                form.connectButton.PerformClick();
                Assert.StartsWith("本地端口 " + LocalProxy.Port + " 无法监听", form.statusLabel.Text);
                Assert.Equal("连接", form.connectButton.Text);
            } finally { busy.Stop(); form.Close(); }
        }

        [Fact]
        public void FailedTunnelRepliesFailureWithError() {
            // LocalProxy is used directly, once with a node on the stub SOCKS port and a wrong
            // password, once with a port expected to refuse.
            var wrongPassword = new ProxyNode { Host = "127.0.0.1", Port = 11080, AuthUser = "node-user", AuthPass = "bad" };
            var dead = new ProxyNode { Host = "127.0.0.1", Port = 11090 };
            foreach (var c in new[] { Tuple.Create(wrongPassword, "节点认证失败"), Tuple.Create(dead, "无法连接到节点") }) {
                string error = null;
                var proxy = new LocalProxy(c.Item1) { Failed = e => error = e };
                proxy.Start();
                try {
                    byte[] echoed;
                    // Status 1 is the general failure reply; Failed fires on a worker thread, so
                    // the test waits for it.
                    Assert.Equal(1, Stubs.Socks(stubs.EchoPort, Payload, out echoed));
                    Stubs.Pump(() => error != null);
                    Assert.Contains(c.Item2, error);
                } finally { proxy.Stop(); }
            }
        }

        [Fact]
        public void PingWritesLatencyOrErrorIntoSocksNodes() {
            var form = Stubs.LogIn("demo123");
            try {
                form.pingButton.PerformClick();
                Stubs.Pump(() => form.nodeList.Items[0].SubItems[3].Text != "测速中…" && form.nodeList.Items[1].SubItems[3].Text != "测速中…");
                Assert.Matches(@"^\d+ ms$", form.nodeList.Items[0].SubItems[3].Text);
                // Item 1 is expected to time out; item 2 is not a SOCKS node and keeps the latency
                // from the server.
                Assert.Equal("连接超时", form.nodeList.Items[1].SubItems[3].Text);
                Assert.Equal("80 ms", form.nodeList.Items[2].SubItems[3].Text);
            } finally { form.Close(); }
        }
    }
}
