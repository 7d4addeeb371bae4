/*
 * Runs a loopback SOCKS5 server that accepts each client on its own thread, reads the CONNECT
 * request, opens a tunnel to the target through the given node with Socks5Upstream.Connect, and
 * then copies bytes both ways on two threads. Every client and remote socket goes into one shared
 * list so Stop can close them all. The two byte counters are summed with Interlocked because every
 * connection's pump threads add to them while the UI reads them. Start must run before any traffic
 * flows, and Stop ends the accept loop by closing the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BRIVIREX {
    /// <summary>本地 SOCKS5 服务（127.0.0.1），每个连接经所选节点建立隧道并双向转发。</summary>
    internal sealed class LocalProxy {
        public const int Port = 10808;
        private const int TimeoutMs = 10 * 1000;

        private readonly ProxyNode node;
        /// <summary>
        /// Guarded by its own lock; Close removes entries from it, so Stop walks a ToArray
        /// snapshot.
        /// </summary>
        private readonly List<Socket> open = new List<Socket>();
        private TcpListener listener;
        private long up, down;

        /// <summary>Called on a worker thread with the reason a tunnel could not be opened.</summary>
        public Action<string> Failed;

        public LocalProxy(ProxyNode node) { this.node = node; }

        public long UpBytes { get { return Interlocked.Read(ref up); } }
        public long DownBytes { get { return Interlocked.Read(ref down); } }

        /// <summary>Throws SocketException when the port is already in use.</summary>
        public void Start() {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            // The listener is passed as the thread argument so the loop keeps the instance it
            // started with even after Stop sets the field to null.
            new Thread(AcceptLoop) { IsBackground = true }.Start(listener);
        }

        public void Stop() {
            if (listener != null) listener.Stop();
            listener = null;
            lock (open) {
                // Close takes the same lock again, which Monitor allows, and removes each socket,
                // hence the snapshot; closing them makes blocked Receive calls throw and ends
                // every pump.
                foreach (var s in open.ToArray()) Close(s);
            }
        }

        private void AcceptLoop(object state) {
            var l = (TcpListener)state;
            try {
                while (true) {
                    // Throws once Stop closes the listener, which is the only way out of the loop.
                    Socket client = l.AcceptSocket();
                    Track(client);
                    new Thread(Handle) { IsBackground = true }.Start(client);
                }
            } catch (Exception) {
                // The listener was stopped.
            }
        }

        private void Handle(object state) {
            var client = (Socket)state;
            Socket remote = null;
            try {
                // A short read returns null, which throws below and ends the connection.
                var s = new NetworkStream(client, false);
                // The greeting is version then method count; the offered methods are read and
                // discarded, and "no authentication" (0x00) is always chosen.
                byte[] greet = Socks5Upstream.ReadExact(s, 2);
                if (greet[0] != 0x05) { Close(client); return; }
                Socks5Upstream.ReadExact(s, greet[1]);
                Socks5Upstream.WriteBytes(s, new byte[] { 0x05, 0x00 });

                byte[] head = Socks5Upstream.ReadExact(s, 4);
                string host;
                // Address type: 0x01 is IPv4 (4 bytes), 0x03 a domain with a one-byte length
                // prefix, 0x04 IPv6 (16 bytes); any other type gets reply 0x08.
                switch (head[3]) {
                    case 0x01: host = new IPAddress(Socks5Upstream.ReadExact(s, 4)).ToString(); break;
                    case 0x03: host = Encoding.UTF8.GetString(Socks5Upstream.ReadExact(s, Socks5Upstream.ReadExact(s, 1)[0])); break;
                    case 0x04: host = new IPAddress(Socks5Upstream.ReadExact(s, 16)).ToString(); break;
                    default: Reply(s, 0x08); Close(client); return;
                }
                byte[] p = Socks5Upstream.ReadExact(s, 2);
                // The port is big-endian: bytes 0x01 0xBB give 443.
                int port = (p[0] << 8) | p[1];
                // Only CONNECT (0x01) is served; the command is checked after the whole request
                // has been read, and other commands get reply 0x07.
                if (head[1] != 0x01) { Reply(s, 0x07); Close(client); return; }

                string error;
                remote = Socks5Upstream.Connect(node, host, port, TimeoutMs, out error);
                if (remote == null) {
                    Reply(s, 0x01);
                    Close(client);
                    if (Failed != null) Failed(host + ":" + port + " " + error);
                    return;
                }
                Track(remote);
                Reply(s, 0x00);
                // The downstream copy runs on a new thread while this handler thread does the
                // upstream copy, so the handler thread lives as long as the connection.
                new Thread(() => Pump(remote, client, false)) { IsBackground = true }.Start();
                Pump(client, remote, true);
            } catch (Exception) {
                Close(client);
                Close(remote);
            }
        }

        private static void Reply(NetworkStream s, byte status) {
            // Version, status, reserved byte, IPv4 address type, then an all-zero bound address
            // and port: 10 bytes, which the test client reads exactly.
            Socks5Upstream.WriteBytes(s, new byte[] { 0x05, status, 0x00, 0x01, 0, 0, 0, 0, 0, 0 });
        }

        /// <summary>Copies until either side closes, then closes both.</summary>
        private void Pump(Socket from, Socket to, bool isUp) {
            byte[] buf = new byte[16 * 1024];
            try {
                int n;
                // Receive returns 0 when the peer closes its side; that or an exception ends the
                // loop, and closing both sockets then stops the opposite pump too.
                while ((n = from.Receive(buf)) > 0) {
                    if (isUp) Interlocked.Add(ref up, n);
                    else Interlocked.Add(ref down, n);
                    to.Send(buf, 0, n, SocketFlags.None);
                }
            } catch (Exception) {
            }
            Close(from);
            Close(to);
        }

        private void Track(Socket s) {
            lock (open) open.Add(s);
        }

        private void Close(Socket s) {
            if (s == null) return;
            lock (open) open.Remove(s);
            // A socket can be closed twice, by both pumps or by the handler's catch, so errors
            // here are swallowed.
            try { s.Close(); } catch (Exception) { }
        }
    }
}
