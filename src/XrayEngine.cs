/*
 * Manages a single core child process held in the static process field. Start stops any previous
 * core, writes a config with a no-auth SOCKS inbound on a free loopback port and the node's Extra
 * as the outbound, launches xray.exe from the app folder and polls that port until it accepts.
 * Stop kills and releases the process; MainForm calls it on disconnect and when the local proxy
 * cannot listen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BRIVIREX {
    /// <summary>驱动 Xray 内核（xray.exe）为 vmess / vless / trojan 节点提供本地 SOCKS 入口。</summary>
    internal static class XrayEngine {
        private const int StartTimeoutMs = 10 * 1000;
        private static Process process;

        private static string ExePath {
            get { return Path.Combine(Program.AppDir, "xray.exe"); }
        }

        public static bool Available {
            get { return File.Exists(ExePath); }
        }

        /// <summary>
        /// Runs the core with one SOCKS inbound on a free 127.0.0.1 port and the node's Extra as the
        /// only outbound. Returns that port once it accepts, or -1 with error set.
        /// </summary>
        public static int Start(ProxyNode node, out string error) {
            error = null;
            Stop();
            if (string.IsNullOrEmpty(node.Extra)) { error = "节点缺少 Xray 出站配置"; return -1; }
            // Binding port 0 lets the OS pick a free port, which is read and then released for the
            // core to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string config = Path.Combine(Program.AppDir, "xray-config.json");
            // Extra is inserted verbatim as the one element of the outbounds array, so it must be
            // a complete JSON object; the file is written without a byte order mark.
            File.WriteAllText(config, "{\"inbounds\":[{\"listen\":\"127.0.0.1\",\"port\":" + port +
                ",\"protocol\":\"socks\",\"settings\":{\"auth\":\"noauth\"}}],\"outbounds\":[" + node.Extra + "]}", new UTF8Encoding(false));
            try {
                var psi = new ProcessStartInfo(ExePath, "run -c \"" + config + "\"") { UseShellExecute = false, CreateNoWindow = true };
                process = Process.Start(psi);
            } catch (Exception ex) {
                error = "Xray 内核启动失败：" + ex.Message; return -1;
            }
            int start = Environment.TickCount;
            // Polls every 100 ms for up to 10 s; if the core exits early the wait ends with its
            // exit code.
            while (Environment.TickCount - start < StartTimeoutMs) {
                if (process.HasExited) { error = "Xray 内核已退出，代码 " + process.ExitCode; Stop(); return -1; }
                try {
                    // A successful connect means the inbound is listening; the probe connection is
                    // closed right away.
                    using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); }
                    return port;
                } catch (SocketException) {
                    Thread.Sleep(100);
                }
            }
            error = "Xray 内核未能打开本地端口";
            Stop();
            return -1;
        }

        public static void Stop() {
            if (process == null) return;
            // Kill errors are ignored so Dispose and the reset always run.
            try { if (!process.HasExited) process.Kill(); } catch (Exception) { }
            process.Dispose();
            process = null;
        }
    }
}
