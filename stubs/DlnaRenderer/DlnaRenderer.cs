// Stand-in for a DLNA projector (a media renderer device), for running and testing ProjectorCast where no
// real projector exists. It answers SSDP M-SEARCH on UDP 1900 of one loopback address, serves a device
// description with AVTransport:1 and RenderingControl:1, and answers their SOAP actions from its own state.
// Play reads the start of the current URI with a Range request; the "video" lasts the given number of seconds.
//
//   mono DlnaRenderer.exe "Living room" 30 127.0.0.1
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ProjectorCast.Stubs {
    public class DlnaRenderer {
        readonly string name, address, udn;
        readonly TimeSpan length;
        UdpClient udp;
        HttpListener http;
        string state = "NO_MEDIA_PRESENT";
        TimeSpan pos;        // while PLAYING: the position at `since`
        DateTime since;

        public string Location { get; private set; }
        public string CurrentUri { get; private set; }
        public int Volume { get; private set; }
        public bool Muted { get; private set; }
        public string LastRead { get; private set; }  // "status Content-Range" of Play's read

        public DlnaRenderer(string name, int lengthSeconds, string address) {
            this.name = name;
            this.address = address;
            length = TimeSpan.FromSeconds(lengthSeconds);
            udn = "uuid:" + new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(name + address)));
            Volume = 30;
        }

        public static void Main(string[] args) {
            DlnaRenderer r = new DlnaRenderer(args.Length > 0 ? args[0] : "DLNA Renderer",
                args.Length > 1 ? int.Parse(args[1]) : 30, args.Length > 2 ? args[2] : "127.0.0.1");
            r.Start();
            Console.WriteLine("DLNA stand-in \"" + r.name + "\" at " + r.Location);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start() {
            TcpListener probe = new TcpListener(IPAddress.Parse(address), 0);  // a free port
            probe.Start();
            string root = "http://" + address + ":" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Location = root + "description.xml";
            http = new HttpListener();
            http.Prefixes.Add(root);
            http.Start();
            // Binds port 1900 on the given unicast address only, without joining the SSDP
            // multicast group, and never sends NOTIFY announcements, unlike a real UPnP device;
            // clients must M-SEARCH this address directly.
            udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 1900));
            new Thread(SsdpLoop) { IsBackground = true }.Start();
            new Thread(HttpLoop) { IsBackground = true }.Start();
        }

        public void Stop() {
            udp.Close();
            http.Close();
        }

        public string State { get { lock (this) { Update(); return state; } } }
        public TimeSpan Position { get { lock (this) { Update(); return Now(); } } }

        TimeSpan Now() { return pos + (state == "PLAYING" ? DateTime.Now - since : TimeSpan.Zero); }

        void Update() {
            if (state == "PLAYING" && Now() >= length) { state = "STOPPED"; pos = TimeSpan.Zero; }
        }

        void SsdpLoop() {
            try {
                while (true) {
                    IPEndPoint from = null;
                    string req = Encoding.ASCII.GetString(udp.Receive(ref from));
                    if (!req.StartsWith("M-SEARCH")) continue;
                    // Echoes whatever search target was asked, including types it does not offer;
                    // a real device answers only for ssdp:all or targets it supports.
                    string st = Regex.Match(req, @"^ST:\s*(.*?)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;
                    Console.WriteLine(name + ": M-SEARCH " + st + " from " + from);
                    byte[] b = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: " + Location
                        + "\r\nSERVER: DlnaRenderer/1.0 UPnP/1.0\r\nST: " + st + "\r\nUSN: " + udn + "::" + st + "\r\n\r\n");
                    udp.Send(b, b.Length, from);
                }
            } catch (Exception) { }  // Stop()
        }

        void HttpLoop() {
            try {
                while (true) {
                    HttpListenerContext c = http.GetContext();
                    ThreadPool.QueueUserWorkItem(delegate { Handle(c); });
                }
            } catch (Exception) { }  // Stop()
        }

        void Handle(HttpListenerContext c) {
            string body, soapAction = (c.Request.Headers["SOAPACTION"] ?? "").Trim('"');
            // The service comes from the SOAPACTION header alone; the control URL in the request
            // path is ignored.
            string service = soapAction.Split('#')[0], action = soapAction.Substring(soapAction.IndexOf('#') + 1);
            c.Response.ContentType = "text/xml; charset=\"utf-8\"";
            try {
                // Any GET, whatever its path, gets the device description.
                if (c.Request.HttpMethod == "GET") {
                    body = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>"
                        + "<device><deviceType>urn:schemas-upnp-org:device:MediaRenderer:1</deviceType><friendlyName>" + Esc(name)
                        + "</friendlyName><UDN>" + udn + "</UDN><serviceList>" + Service("AVTransport") + Service("RenderingControl") + "</serviceList></device></root>";
                } else {
                    string soap = new StreamReader(c.Request.InputStream).ReadToEnd();
                    string args = Regex.Replace(soap, "<CurrentURIMetaData>.*?</CurrentURIMetaData>|<InstanceID>.*?</InstanceID>|<[^>]*>", " ", RegexOptions.Singleline);
                    Console.WriteLine(name + ": " + action + " " + Regex.Replace(args, @"\s+", " ").Trim());
                    body = Envelope("<u:" + action + "Response xmlns:u=\"" + service + "\">" + Act(action, soap) + "</u:" + action + "Response>");
                }
            } catch (UPnPError e) {
                c.Response.StatusCode = 500;
                body = Envelope("<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">"
                    + "<errorCode>" + e.Code + "</errorCode><errorDescription>" + Esc(e.Message) + "</errorDescription></UPnPError></detail></s:Fault>");
            }
            byte[] b = Encoding.UTF8.GetBytes(body);
            c.Response.ContentLength64 = b.Length;
            try { c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close(); } catch (Exception) { }
        }

        static string Service(string s) {
            return "<service><serviceType>urn:schemas-upnp-org:service:" + s + ":1</serviceType><serviceId>urn:upnp-org:serviceId:" + s
                + "</serviceId><controlURL>/" + s + "/control</controlURL></service>";
        }

        static string Envelope(string inner) {
            return "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" "
                + "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" + inner + "</s:Body></s:Envelope>";
        }

        // Runs one action on the state; returns the response's arguments.
        string Act(string action, string soap) {
            lock (this) {
                Update();
                switch (action) {
                    case "SetAVTransportURI":
                        CurrentUri = WebUtility.HtmlDecode(Arg(soap, "CurrentURI"));
                        state = "STOPPED";
                        pos = TimeSpan.Zero;
                        return "";
                    case "Play":
                        if (CurrentUri == null) throw new UPnPError(701, "Transition not available");
                        if (state == "STOPPED") Fetch();
                        if (state != "PLAYING") { state = "PLAYING"; since = DateTime.Now; }
                        return "";
                    case "Pause":
                        if (state != "PLAYING") throw new UPnPError(701, "Transition not available");
                        pos = Now();
                        state = "PAUSED_PLAYBACK";
                        return "";
                    case "Stop":
                        if (CurrentUri != null) state = "STOPPED";
                        pos = TimeSpan.Zero;
                        return "";
                    case "Seek":
                        // Seek is accepted in every state, with no check of the unit or target.
                        pos = TimeSpan.Parse(Arg(soap, "Target"));
                        since = DateTime.Now;
                        return "";
                    case "GetTransportInfo":
                        return "<CurrentTransportState>" + state + "</CurrentTransportState><CurrentTransportStatus>OK</CurrentTransportStatus><CurrentSpeed>1</CurrentSpeed>";
                    case "GetPositionInfo":
                        string p = Format(Now());
                        return "<Track>1</Track><TrackDuration>" + Format(length) + "</TrackDuration><RelTime>" + p + "</RelTime><AbsTime>" + p + "</AbsTime>";
                    case "GetVolume":
                        return "<CurrentVolume>" + Volume + "</CurrentVolume>";
                    case "SetVolume":
                        // The volume is stored without a range check.
                        Volume = int.Parse(Arg(soap, "DesiredVolume"));
                        return "";
                    case "SetMute":
                        Muted = Arg(soap, "DesiredMute") == "1" || Arg(soap, "DesiredMute") == "true";
                        return "";
                }
                throw new UPnPError(401, "Invalid Action");
            }
        }

        // Like a real projector, read the start of the video first (with a Range), and fail when it can't.
        void Fetch() {
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(CurrentUri);
                req.Proxy = null;
                req.Timeout = 5000;
                req.AddRange(0, 1023);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                    resp.GetResponseStream().Read(new byte[1024], 0, 1024);
                    LastRead = (int)resp.StatusCode + " " + resp.Headers["Content-Range"];
                }
            } catch (Exception e) {
                throw new UPnPError(716, "Resource not found: " + e.Message);
            }
        }

        static string Arg(string soap, string tag) {
            return Regex.Match(soap, "<" + tag + ">(.*?)</" + tag + ">", RegexOptions.Singleline).Groups[1].Value;
        }

        static string Format(TimeSpan t) { return string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds); }

        static string Esc(string s) { return System.Security.SecurityElement.Escape(s); }

        class UPnPError : Exception {
            public readonly int Code;
            public UPnPError(int code, string message) : base(message) { Code = code; }
        }
    }
}
