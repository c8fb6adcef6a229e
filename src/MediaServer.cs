/*
 * Serves local files over HTTP to a renderer on the network. Start binds the first free port in
 * the range and runs an accept thread that hands each connection to its own Serve thread. UrlFor
 * registers a path and returns a URL naming it by list index; Serve reads that index back, answers
 * 404, 200, 206 or 416 and streams the file or one byte range. The files list also serves as the
 * lock for listener and port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ProjectorCast {
    /// <summary>
    /// 让投影仪通过 HTTP 读取本机文件的小服务器。监听 18650-18659 中第一个空闲端口（所有网卡）。
    /// 用 TcpListener 而不是 HttpListener：后者在 Windows 上需要管理员权限。
    /// </summary>
    class MediaServer {
        public const int FirstPort = 18650, LastPort = 18659;

        /// <summary>
        /// Entries are only ever added, so an index never changes and a URL stays valid while the
        /// process runs.
        /// </summary>
        readonly List<string> files = new List<string>();  // 序号 = URL 里的 id
        TcpListener listener;
        int port;

        public void Start() {
            lock (files) {
                if (listener != null) return;
                for (int p = FirstPort; p <= LastPort; p++) {
                    TcpListener l = new TcpListener(IPAddress.Any, p);
                    try { l.Start(); } catch (SocketException) { continue; }
                    listener = l;
                    port = p;
                    // The listener is handed to the thread, so Accept keeps its own reference
                    // after Stop clears the field; stopping it makes AcceptTcpClient throw, which
                    // ends the loop.
                    new Thread(Accept) { IsBackground = true }.Start(l);
                    return;
                }
            }
            throw new InvalidOperationException(L.T("端口 ", "Ports ") + FirstPort + "-" + LastPort + L.T(" 都被占用了。", " are all in use."));
        }

        public void Stop() {
            lock (files) {
                if (listener != null) listener.Stop();
                listener = null;
            }
        }

        public string UrlFor(string path, string localIp) {
            lock (files) {
                int id = files.IndexOf(path);
                if (id < 0) { files.Add(path); id = files.Count - 1; }
                return "http://" + localIp + ":" + port + "/" + id + "/" + Uri.EscapeDataString(Path.GetFileName(path));
            }
        }

        void Accept(object o) {
            TcpListener l = (TcpListener)o;
            try {
                while (true) {
                    TcpClient c = l.AcceptTcpClient();
                    new Thread(Serve) { IsBackground = true }.Start(c);
                }
            } catch (Exception) {           // Stop() 关掉了监听
            }
        }

        // 每个连接只答一个请求（Connection: close）
        void Serve(object o) {
            using (TcpClient c = (TcpClient)o) {
                try {
                    NetworkStream ns = c.GetStream();
                    StreamReader r = new StreamReader(ns, Encoding.ASCII);
                    string[] req = (r.ReadLine() ?? "").Split(' ');
                    string range = null, line;
                    while (!string.IsNullOrEmpty(line = r.ReadLine())) {
                        if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = line.Substring(6).Trim();
                    }
                    string path = null;
                    if (req.Length >= 2 && (req[0] == "GET" || req[0] == "HEAD")) {
                        string[] seg = req[1].Split('/');
                        int id;
                        // "/2/My%20Video.mp4" splits into "", "2" and "My%20Video.mp4", so seg[1]
                        // is the id and a name segment must be present.
                        if (seg.Length >= 3 && int.TryParse(seg[1], out id)) {
                            lock (files) { if (id >= 0 && id < files.Count) path = files[id]; }
                        }
                    }
                    if (path == null || !File.Exists(path)) { Send(ns, "404 Not Found", "Content-Length: 0\r\n"); return; }

                    // Sharing ReadWrite and Delete lets other programs keep writing, renaming or
                    // deleting the file while it streams.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                        // end is inclusive, so a whole 1000-byte file is bytes 0 to 999; an empty
                        // file gives end -1 and Content-Length 0.
                        long len = fs.Length, start = 0, end = len - 1;
                        string status = "200 OK", head = "";
                        if (range != null) {
                            if (!ParseRange(range, len, out start, out end)) {
                                Send(ns, "416 Range Not Satisfiable", "Content-Range: bytes */" + len + "\r\nContent-Length: 0\r\n");
                                return;
                            }
                            status = "206 Partial Content";
                            head = "Content-Range: bytes " + start + "-" + end + "/" + len + "\r\n";
                        }
                        Send(ns, status, head + "Content-Type: " + MediaTypes.Mime(path) + "\r\nContent-Length: " + (end - start + 1)
                            + "\r\nAccept-Ranges: bytes\r\ntransferMode.dlna.org: Streaming\r\ncontentFeatures.dlna.org: " + MediaTypes.DlnaFeatures + "\r\n");
                        if (req[0] == "HEAD") return;
                        fs.Position = start;
                        byte[] buf = new byte[65536];
                        // Copies 64 KiB at a time until the range is sent or the file ends early.
                        for (long left = end - start + 1; left > 0; ) {
                            int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
                            if (n <= 0) break;
                            ns.Write(buf, 0, n);
                            left -= n;
                        }
                    }
                } catch (Exception) {           // 投影仪跳转时常常直接断开连接；坏请求也只关掉这个连接
                }
            }
        }

        static void Send(Stream s, string status, string headers) {
            byte[] b = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + headers + "Connection: close\r\n\r\n");
            s.Write(b, 0, b.Length);
        }

        /// <summary>"bytes=a-b"、"bytes=a-"、"bytes=-n"（最后 n 字节）→ [start, end]；无法满足时返回 false。</summary>
        static bool ParseRange(string h, long len, out long start, out long end) {
            // Only the first range of a list is used. With len 1000, "bytes=-100" gives 900-999,
            // "bytes=500-" gives 500-999, "bytes=100-5000" is clipped to 100-999, and
            // "bytes=1500-" puts start past end and returns false; a non-numeric value makes
            // long.Parse throw, and Serve's catch then closes the connection.
            string[] p = h.Substring(h.IndexOf('=') + 1).Split(',')[0].Split('-');
            start = 0;
            end = len - 1;
            if (p[0].Trim() == "") start = Math.Max(0, len - long.Parse(p[1]));
            else {
                start = long.Parse(p[0]);
                if (p[1].Trim() != "") end = Math.Min(end, long.Parse(p[1]));
            }
            return start <= end;
        }
    }
}
