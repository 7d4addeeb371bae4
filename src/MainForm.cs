/*
 * Builds the client window that logs in against the API, lists nodes and announcements, and turns
 * a selected node into a local SOCKS5 proxy. At start OnShown fetches the signing secret and runs
 * a version check. Login stores the token, fills the account line, starts the one-minute heartbeat
 * and loads nodes. Connect routes non-SOCKS nodes through XrayEngine and points a LocalProxy at
 * the core's loopback port; the single connect button toggles by whether proxy is set. Heartbeat
 * reports traffic as deltas against sentUp and sentDown, and API failures surface on the status
 * line through Step.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BRIVIREX {
    /// <summary>主窗口：登录、账号、节点、公告、连接与心跳。</summary>
    internal sealed class MainForm : Form {
        private const int PingTimeoutMs = 5 * 1000;

        /// <summary>
        /// When set, OnShown writes its check log to the self-test file and closes the window.
        /// </summary>
        public bool SelfTest;

        /// <summary>
        /// The base URL is read from the environment when the form is built, so APP_API_URL must be
        /// set before construction.
        /// </summary>
        private readonly ApiClient api = new ApiClient(Environment.GetEnvironmentVariable("APP_API_URL"));
        private readonly string deviceId = DeviceId();
        private readonly Panel loginPanel = new Panel { Dock = DockStyle.Fill };
        private readonly Panel mainPanel = new Panel { Dock = DockStyle.Fill, Visible = false };
        internal readonly Label noticeLabel = new Label { Dock = DockStyle.Top, Height = 24, ForeColor = Color.DarkRed };
        internal readonly Label statusLabel = new Label { Dock = DockStyle.Bottom, Height = 24 };
        internal readonly TextBox userBox = new TextBox();
        internal readonly TextBox passBox = new TextBox { UseSystemPasswordChar = true };
        internal readonly Button loginButton = new Button { Text = "登录" };
        internal readonly Label accountLabel = new Label();
        internal readonly Button refreshButton = new Button { Text = "刷新" };
        internal readonly Button pingButton = new Button { Text = "测速" };
        internal readonly Button connectButton = new Button { Text = "连接" };
        internal readonly Label trafficLabel = new Label { Text = "本地代理 127.0.0.1:" + LocalProxy.Port };
        internal readonly ListView nodeList = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        internal readonly TextBox announceBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly System.Windows.Forms.Timer heartbeatTimer = new System.Windows.Forms.Timer { Interval = 60 * 1000 };
        private readonly System.Windows.Forms.Timer trafficTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        private LocalProxy proxy;
        /// <summary>
        /// Traffic totals already reported to the server; Heartbeat sends the difference between
        /// these and the live counters.
        /// </summary>
        private long sentUp, sentDown;

        public MainForm() {
            Text = "BRIVIREX 客户端 " + AppConst.VersionName;
            ClientSize = new Size(880, 600);
            Add(loginPanel, new Label { Text = "用户名" }, 40, 40, 60, 20);
            Add(loginPanel, userBox, 110, 36, 200, 24);
            Add(loginPanel, new Label { Text = "密码" }, 40, 76, 60, 20);
            Add(loginPanel, passBox, 110, 72, 200, 24);
            Add(loginPanel, loginButton, 110, 110, 100, 28);
            Add(mainPanel, accountLabel, 10, 8, 860, 20);
            Add(mainPanel, refreshButton, 10, 34, 80, 26);
            Add(mainPanel, pingButton, 100, 34, 80, 26);
            Add(mainPanel, connectButton, 190, 34, 80, 26);
            Add(mainPanel, trafficLabel, 290, 38, 580, 20);
            Add(mainPanel, nodeList, 10, 66, 860, 300);
            Add(mainPanel, announceBox, 10, 374, 860, 170);
            foreach (string c in new[] { "地区", "名称", "协议", "延迟", "负载", "带宽", "分组", "标记" })
                nodeList.Columns.Add(c, c == "地区" || c == "名称" ? 150 : 90);
            Controls.Add(loginPanel);
            Controls.Add(mainPanel);
            Controls.Add(noticeLabel);
            Controls.Add(statusLabel);
            // Pressing Enter clicks the login button.
            AcceptButton = loginButton;

            loginButton.Click += (s, e) => Step(Login);
            refreshButton.Click += (s, e) => Step(Reload);
            pingButton.Click += (s, e) => Ping();
            connectButton.Click += (s, e) => { if (proxy != null) Disconnect(); else Connect(); };
            heartbeatTimer.Tick += (s, e) => Heartbeat();
            // Refreshes the traffic line every second from the running proxy's counters; the timer
            // only runs between Connect and Disconnect.
            trafficTimer.Tick += (s, e) => trafficLabel.Text = string.Format("本地代理 127.0.0.1:{0}    上行 {1} 字节    下行 {2} 字节",
                LocalProxy.Port, proxy.UpBytes, proxy.DownBytes);
            // Closing the window stops the proxy and the core so the local port is freed.
            FormClosing += (s, e) => Disconnect();
        }

        private static void Add(Control parent, Control c, int x, int y, int w, int h) {
            c.SetBounds(x, y, w, h);
            parent.Controls.Add(c);
        }

        /// <summary>The device id is a GUID made on the first start and kept in device.id.</summary>
        private static string DeviceId() {
            string path = Path.Combine(Program.AppDir, "device.id");
            // The file lives in the app folder, so one id is reused across starts; Trim drops any
            // surrounding whitespace in the stored text.
            if (!File.Exists(path)) File.WriteAllText(path, Guid.NewGuid().ToString("N"));
            return File.ReadAllText(path).Trim();
        }

        private void Status(string text) {
            statusLabel.Text = text;
        }

        /// <summary>Runs one API step; a server or network error goes to the status line.</summary>
        private string Step(Action action) {
            try {
                action();
                return "ok";
            } catch (ApiException ex) {
                Status(ex.Message);
                return ex.Message;
            }
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            var log = new StringBuilder("window: ok\r\n");
            // The sign secret comes from the config response before any other call; an empty
            // string is kept when the key is absent.
            log.Append("config: ").AppendLine(Step(() => api.SignSecret = Json.Str(api.Config(), "sign_secret", "")));
            log.Append("version check: ").AppendLine(Step(() => {
                object v = api.VersionCheck(AppConst.VersionCode);
                // The notice line is only filled when the server reports an update.
                if (Json.Bool(v, "has_update", false))
                    noticeLabel.Text = "发现新版本 " + Json.Str(v, "version_name", "") + "，下载地址：" + Json.Str(v, "download_url", "");
            }));
            if (SelfTest) {
                // The log then has three lines, one for the window and one per step, each "ok" or
                // the error message.
                File.WriteAllText(Program.SelfTestPath, log.ToString());
                Close();
            }
        }

        private void Login() {
            // The token must be set before Bootstrap and later calls; if Login throws, Step stops
            // here and the login panel stays visible.
            api.Token = Json.Str(api.Login(userBox.Text, passBox.Text, deviceId), "token", "");
            var user = UserInfo.FromJson(api.Bootstrap(AppConst.VersionCode));
            accountLabel.Text = string.Format("账号：{0}    等级：{1}    状态：{2}    到期：{3}    设备上限：{4}",
                user.Username, user.Level, user.Status, user.ExpireAt, user.MaxDevices);
            loginPanel.Visible = false;
            mainPanel.Visible = true;
            heartbeatTimer.Start();
            Status("登录成功");
            // Reload runs inside the same Step, so a failure while loading nodes reaches the
            // status line after the main panel is already shown.
            Reload();
        }

        private void Reload() {
            nodeList.Items.Clear();
            foreach (object o in Json.List(api.Nodes(), "nodes")) {
                var n = ProxyNode.FromJson(o);
                // Each item's Tag holds its ProxyNode for Connect and Ping. The mark column for a
                // VIP, exclusive, supported node builds "VIP 独享 " and Trim leaves "VIP 独享"; an
                // unsupported node gets the unsupported tag and a gray row.
                var item = new ListViewItem(new[] {
                    n.Region, n.Name, n.ProtocolLabel, n.LatencyMs + " ms", n.LoadPercent + "%", n.BandwidthMbps + " Mbps", n.GroupName,
                    ((n.IsVip ? "VIP " : "") + (n.Exclusive ? "独享 " : "") + (n.Supported ? "" : "不支持")).Trim() }) { Tag = n };
                if (!n.Supported) item.ForeColor = Color.Gray;
                nodeList.Items.Add(item);
            }
            var sb = new StringBuilder();
            foreach (object o in Json.List(api.Announcements(10), "announcements")) {
                var a = Announcement.FromJson(o);
                // Each announcement is a header line with pinned mark, level, title and publish
                // time, then its content and a blank line, in the order the server returns them.
                sb.Append(a.Pinned ? "[置顶] " : "").Append("[" + a.Level + "] ").Append(a.Title).Append("    ").AppendLine(a.PublishedAt);
                sb.AppendLine(a.Content).AppendLine();
            }
            announceBox.Text = sb.ToString();
        }

        private static bool IsSocks(ProxyNode node) {
            // SOCKS nodes are dialed directly and are the only ones Ping measures; other protocols
            // go through the core.
            return node.ProtocolLabel == "SOCKS5" || node.ProtocolLabel == "SOCKS";
        }

        private void Connect() {
            if (nodeList.SelectedItems.Count == 0) { Status("请先选择一个节点"); return; }
            var node = (ProxyNode)nodeList.SelectedItems[0].Tag;
            if (!node.Supported) { Status("不支持该节点的协议：" + node.ProtocolLabel); return; }
            ProxyNode upstream = node;
            // For other protocols the core starts first, and the local proxy chains to its SOCKS
            // inbound on the returned loopback port.
            if (!IsSocks(node)) {
                string error;
                int port = XrayEngine.Start(node, out error);
                if (port < 0) { Status(error); return; }
                upstream = new ProxyNode { Host = "127.0.0.1", Port = port };
            }
            var local = new LocalProxy(upstream);
            // Failed fires on a proxy worker thread, so the status update is marshaled to the UI
            // thread.
            local.Failed = msg => BeginInvoke((Action)(() => Status("连接失败：" + msg)));
            try {
                local.Start();
            } catch (SocketException ex) {
                // A busy port leaves no proxy, so a core started above is stopped too;
                // XrayEngine.Stop returns at once when no core runs.
                XrayEngine.Stop();
                Status("本地端口 " + LocalProxy.Port + " 无法监听：" + ex.Message);
                return;
            }
            proxy = local;
            connectButton.Text = "断开";
            trafficTimer.Start();
            Status("已连接 " + node.Name + "，本地 SOCKS5 代理 127.0.0.1:" + LocalProxy.Port);
        }

        private void Disconnect() {
            if (proxy == null) return;
            proxy.Stop();
            proxy = null;
            // The next proxy's counters start at zero, so the reported totals must start at zero
            // as well.
            sentUp = sentDown = 0;
            XrayEngine.Stop();
            trafficTimer.Stop();
            connectButton.Text = "连接";
            Status("已断开");
        }

        /// <summary>Sends the bytes moved since the last beat; 0 and 0 while not connected.</summary>
        internal void Heartbeat() {
            // Both counters are read once before Step so the values sent and the values stored as
            // reported are the same snapshot.
            long up = proxy == null ? 0 : proxy.UpBytes;
            long down = proxy == null ? 0 : proxy.DownBytes;
            Step(() => {
                // Sent as deltas: with up at 5 and sentUp at 0 the beat reports 5; if up is 12 at
                // the next beat it reports 7. sentUp and sentDown only advance after a successful
                // call, so a failed beat's bytes go out with the next one.
                api.Heartbeat(up - sentUp, down - sentDown);
                sentUp = up;
                sentDown = down;
            });
        }

        private void Ping() {
            foreach (ListViewItem item in nodeList.Items) {
                var node = (ProxyNode)item.Tag;
                // Non-SOCKS nodes keep the latency the server sent.
                if (!IsSocks(node)) continue;
                // Sub item 3 is the latency column.
                var cell = item.SubItems[3];
                cell.Text = "测速中…";
                // node and cell are declared inside the loop body, so each queued work item has
                // its own; the ping runs on the thread pool and the result is written back through
                // BeginInvoke.
                ThreadPool.QueueUserWorkItem(_ => {
                    string error;
                    int ms = Socks5Upstream.Ping(node, PingTimeoutMs, out error);
                    // The window may have closed meanwhile.
                    try { BeginInvoke((Action)(() => cell.Text = ms >= 0 ? ms + " ms" : error)); } catch (InvalidOperationException) { }
                });
            }
        }
    }
}
