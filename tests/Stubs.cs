using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRIVIREX.Tests {
    /// <summary>Starts the API stand-in, microsocks, the vmess node and an echo listener on 127.0.0.1.</summary>
    public sealed class Stubs : IDisposable {
        public static readonly string Root = FindRoot();
        public readonly string ApiUrl;
        public readonly int EchoPort;
        /// <summary>
        /// Lines from every stub's standard output, added from reader threads, so readers lock it
        /// too.
        /// </summary>
        public readonly List<string> Output = new List<string>();
        private readonly List<Process> processes = new List<Process>();
        private readonly TcpListener echo = new TcpListener(IPAddress.Loopback, 0);

        public Stubs() {
            Program.AppDir = AppDomain.CurrentDomain.BaseDirectory;
            // Overwrites any earlier copy so the core tests run the stub.
            File.Copy(Path.Combine(Root, "stubs", "xray.exe"), Path.Combine(Program.AppDir, "xray.exe"), true);
            int apiPort = FreePort();
            ApiUrl = "http://127.0.0.1:" + apiPort + "/";
            // Must happen before the first MainForm, whose ApiClient reads the variable at
            // construction.
            Environment.SetEnvironmentVariable("APP_API_URL", ApiUrl);
            Start("python3", "stubs/api_server.py " + apiPort);
            Start("microsocks", "-i 127.0.0.1 -p 11080 -u node-user -P node-pass");
            Start("v2ray", "-c stubs/vmess-node.json");
            echo.Start();
            EchoPort = ((IPEndPoint)echo.LocalEndpoint).Port;
            new Thread(EchoLoop) { IsBackground = true }.Start();
            // Blocks until the API port, the SOCKS node on 11080 and port 11081 accept
            // connections; the echo listener is already bound in process.
            foreach (int port in new[] { apiPort, 11080, 11081 }) WaitPort(port);
        }

        private static string FindRoot() {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        private static int FreePort() {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // The port is released at once so the API stub can bind it.
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private void Start(string file, string args) {
            var p = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read asynchronously so its lines collect in Output for tests to search.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
            p.BeginOutputReadLine();
            processes.Add(p);
        }

        private static void WaitPort(int port) {
            for (int i = 0; i < 100; i++) {
                // Up to 100 attempts 100 ms apart, about 10 s, before a TimeoutException.
                try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("stub port " + port);
        }

        private void EchoLoop() {
            while (true) {
                Socket s = echo.AcceptSocket();
                new Thread(() => {
                    var buf = new byte[4096];
                    int n;
                    // Echoes until the client closes; each connection has its own thread.
                    try { while ((n = s.Receive(buf)) > 0) s.Send(buf, 0, n, SocketFlags.None); } catch (SocketException) { }
                    s.Close();
                }) { IsBackground = true }.Start();
            }
        }

        public void Dispose() {
            echo.Stop();
            foreach (var p in processes) { try { p.Kill(); } catch (Exception) { } }
        }

        /// <summary>Pumps window messages until done() holds, for at most 15 s.</summary>
        public static void Pump(Func<bool> done) {
            // 300 rounds of 50 ms give the 15 s limit; the final assert fails the test if done
            // still does not hold.
            for (int i = 0; i < 300 && !done(); i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(done());
        }

        internal static MainForm Open() {
            var form = new MainForm();
            form.Show();
            // The notice label is only filled after OnShown's version check reports an update, so
            // the form is then past its start-up API calls.
            Pump(() => form.noticeLabel.Text != "");
            return form;
        }

        internal static MainForm LogIn(string password) {
            var form = Open();
            form.userBox.Text = "demo";
            form.passBox.Text = password;
            // With a wrong password the click leaves the form on the login panel with the message
            // on the status line.
            form.loginButton.PerformClick();
            return form;
        }

        /// <summary>
        /// A SOCKS5 CONNECT to 127.0.0.1:targetPort through the local proxy. Returns the reply status;
        /// on success sends payload and gives back what came back.
        /// </summary>
        public static int Socks(int targetPort, byte[] payload, out byte[] echoed) {
            echoed = null;
            using (var c = new TcpClient("127.0.0.1", LocalProxy.Port)) {
                var s = c.GetStream();
                s.ReadTimeout = 15000;
                // Greeting with one method, no authentication; the proxy must answer 5, 0.
                Socks5Upstream.WriteBytes(s, new byte[] { 5, 1, 0 });
                Assert.Equal(new byte[] { 5, 0 }, Socks5Upstream.ReadExact(s, 2));
                Socks5Upstream.WriteBytes(s, new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(targetPort >> 8), (byte)targetPort });
                // The reply is 10 bytes, matching LocalProxy.Reply.
                byte[] reply = Socks5Upstream.ReadExact(s, 10);
                if (reply[1] == 0) {
                    Socks5Upstream.WriteBytes(s, payload);
                    echoed = Socks5Upstream.ReadExact(s, payload.Length);
                }
                return reply[1];
            }
        }
    }

    [CollectionDefinition("stubs")]
    public sealed class StubsCollection : ICollectionFixture<Stubs> { }
}
