/*
 * Acts as a SOCKS5 client toward an upstream node over an IPv4 TCP socket. Connect performs the
 * method greeting, optional username/password authentication and a CONNECT request, then returns
 * the open socket with its timeouts cleared for tunnelling. Ping performs only the greeting and
 * authentication and returns the elapsed milliseconds. Both methods report failure through the
 * error out parameter with a null or -1 result instead of throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BRIVIREX {
    /// <summary>作为 SOCKS5 客户端连接上游节点（必要时附带用户名密码认证）。</summary>
    internal static class Socks5Upstream {
        /// <summary>
        /// On success the caller owns the returned socket; on every failure path the socket is
        /// closed here.
        /// </summary>
        public static Socket Connect(ProxyNode node, string targetHost, int targetPort, int timeoutMs, out string error) {
            error = null;
            Socket socket = null;
            try {
                bool hasAuth = !string.IsNullOrEmpty(node.AuthUser);
                socket = ConnectWithTimeout(node.Host, node.Port, timeoutMs);
                if (socket == null) { error = "无法连接到节点"; return null; }
                socket.ReceiveTimeout = timeoutMs;
                socket.SendTimeout = timeoutMs;
                socket.NoDelay = true;
                // With ownsSocket false, the stream does not close the socket, so the socket
                // returned at the end stays usable.
                var tcp = new NetworkStream(socket, false);

                // 1) 问候
                if (hasAuth) WriteBytes(tcp, new byte[] { 0x05, 0x02, 0x00, 0x02 });
                else WriteBytes(tcp, new byte[] { 0x05, 0x01, 0x00 });

                // The reply is the version byte followed by the chosen method; 0xFF means none of
                // the offered methods was accepted.
                byte[] methodResp = ReadExact(tcp, 2);
                if (methodResp == null || methodResp[0] != 0x05) { error = "握手失败：非 SOCKS5 响应"; Close(socket); return null; }
                if (methodResp[1] == 0xFF) { error = "节点拒绝：不支持的认证方式"; Close(socket); return null; }

                // Method 0x02 is username/password: a version byte 0x01, then the user and the
                // password, each prefixed by a one-byte length, which is why each is capped at 255
                // bytes.
                if (methodResp[1] == 0x02) {
                    if (!hasAuth) { error = "节点要求认证，但本节点未配置账号密码"; Close(socket); return null; }
                    byte[] u = Encoding.UTF8.GetBytes(node.AuthUser);
                    byte[] p = Encoding.UTF8.GetBytes(node.AuthPass == null ? "" : node.AuthPass);
                    if (u.Length > 255 || p.Length > 255) { error = "认证信息过长"; Close(socket); return null; }
                    var auth = new MemoryStream();
                    auth.WriteByte(0x01);
                    auth.WriteByte((byte)u.Length);
                    auth.Write(u, 0, u.Length);
                    auth.WriteByte((byte)p.Length);
                    auth.Write(p, 0, p.Length);
                    WriteBytes(tcp, auth.ToArray());
                    byte[] authAck = ReadExact(tcp, 2);
                    if (authAck == null || authAck[0] != 0x01 || authAck[1] != 0x00) { error = "节点认证失败（账号或密码错误）"; Close(socket); return null; }
                } else if (methodResp[1] != 0x00) {
                    error = "不支持的认证方式：" + methodResp[1]; Close(socket); return null;
                }

                // 2) CONNECT 请求
                var req = new MemoryStream();
                req.WriteByte(0x05);
                req.WriteByte(0x01);
                req.WriteByte(0x00);
                IPAddress ip;
                // Only IPv4 literals are sent as address type 1 with four bytes. Any other host,
                // including an IPv6 literal, is sent as type 3, a length-prefixed name for the
                // node to resolve.
                if (IPAddress.TryParse(targetHost, out ip) && ip.AddressFamily == AddressFamily.InterNetwork) {
                    req.WriteByte(0x01);
                    byte[] ipBytes = ip.GetAddressBytes();
                    req.Write(ipBytes, 0, ipBytes.Length);
                } else {
                    byte[] hostBytes = Encoding.UTF8.GetBytes(targetHost);
                    if (hostBytes.Length > 255) { error = "目标域名过长"; Close(socket); return null; }
                    req.WriteByte(0x03);
                    req.WriteByte((byte)hostBytes.Length);
                    req.Write(hostBytes, 0, hostBytes.Length);
                }
                // The port is written in network byte order, e.g. 443 becomes 0x01 0xBB.
                req.WriteByte((byte)((targetPort >> 8) & 0xFF));
                req.WriteByte((byte)(targetPort & 0xFF));
                WriteBytes(tcp, req.ToArray());

                // 3) 响应
                byte[] respHead = ReadExact(tcp, 4);
                if (respHead == null) { error = "未收到连接响应"; Close(socket); return null; }
                if (respHead[1] != 0x00) { error = "节点拒绝连接，错误码 0x" + respHead[1].ToString("x2"); Close(socket); return null; }

                int boundLen;
                // The bound address must be read off the stream so no reply bytes leak into the
                // tunnel: 4 bytes for IPv4, 16 for IPv6, or a length byte plus that many bytes for
                // a name, plus 2 bytes of port.
                switch (respHead[3]) {
                    case 0x01: boundLen = 4; break;
                    case 0x04: boundLen = 16; break;
                    case 0x03:
                        byte[] len = ReadExact(tcp, 1);
                        if (len == null) { error = "响应地址异常"; Close(socket); return null; }
                        boundLen = len[0]; break;
                    default: error = "未知地址类型"; Close(socket); return null;
                }
                byte[] rest = ReadExact(tcp, boundLen + 2);
                if (rest == null) { error = "响应不完整"; Close(socket); return null; }

                // Zero means no timeout, so an idle tunnel is not cut off by the handshake limit.
                socket.ReceiveTimeout = 0;
                socket.SendTimeout = 0;
                return socket;
            } catch (Exception ex) {
                error = ex.Message;
                Close(socket);
                return null;
            }
        }

        /// <summary>握手 + 可选认证，测量纯网络往返时间（毫秒），不建立完整隧道。</summary>
        public static int Ping(ProxyNode node, int timeoutMs, out string error) {
            error = null;
            Socket socket = null;
            // Timing starts before the TCP connect, so the result includes the connect, the
            // greeting and any authentication.
            int start = Environment.TickCount;
            try {
                bool hasAuth = !string.IsNullOrEmpty(node.AuthUser);
                socket = ConnectWithTimeout(node.Host, node.Port, timeoutMs);
                if (socket == null) { error = "连接超时"; return -1; }
                socket.ReceiveTimeout = timeoutMs;
                socket.SendTimeout = timeoutMs;
                var tcp = new NetworkStream(socket, false);
                if (hasAuth) WriteBytes(tcp, new byte[] { 0x05, 0x02, 0x00, 0x02 });
                else WriteBytes(tcp, new byte[] { 0x05, 0x01, 0x00 });
                byte[] mr = ReadExact(tcp, 2);
                if (mr == null || mr[0] != 0x05) { error = "非 SOCKS5 响应"; return -1; }
                if (mr[1] == 0xFF) { error = "认证方式被拒绝"; return -1; }
                if (mr[1] == 0x02) {
                    if (!hasAuth) { error = "节点要求认证"; return -1; }
                    byte[] u = Encoding.UTF8.GetBytes(node.AuthUser);
                    byte[] p = Encoding.UTF8.GetBytes(node.AuthPass ?? "");
                    var auth = new MemoryStream();
                    auth.WriteByte(0x01); auth.WriteByte((byte)u.Length); auth.Write(u, 0, u.Length);
                    auth.WriteByte((byte)p.Length); auth.Write(p, 0, p.Length);
                    WriteBytes(tcp, auth.ToArray());
                    byte[] ack = ReadExact(tcp, 2);
                    if (ack == null || ack[0] != 0x01 || ack[1] != 0x00) { error = "认证失败"; return -1; }
                }
                int elapsed = Environment.TickCount - start;
                return elapsed < 0 ? 0 : elapsed;
            } catch (Exception ex) {
                error = ex.Message;
                return -1;
            } finally {
                // The socket is closed on every path, including success, because Ping never opens
                // a tunnel.
                Close(socket);
            }
        }

        private static void Close(Socket s) {
            if (s == null) return;
            try { s.Close(); } catch (Exception) { }
        }

        private static Socket ConnectWithTimeout(string host, int port, int timeoutMs) {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try {
                IAsyncResult ar = socket.BeginConnect(host, port, null, null);
                // Waits at most timeoutMs for the connect; on timeout or any exception the socket
                // is closed and null is returned.
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs, false)) {
                    Close(socket);
                    return null;
                }
                socket.EndConnect(ar);
                return socket;
            } catch (Exception) {
                Close(socket);
                return null;
            }
        }

        // ---- 字节级读写 ----

        internal static void WriteBytes(Stream s, byte[] data) {
            s.Write(data, 0, data.Length);
            s.Flush();
        }

        internal static byte[] ReadExact(Stream s, int count) {
            byte[] buf = new byte[count];
            int read = 0;
            while (read < count) {
                // Read may return fewer bytes than requested, so the loop continues until count
                // bytes arrive; a return of 0 means the peer closed, and null is returned.
                int n = s.Read(buf, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return buf;
        }
    }
}
