/*
 * Talks to a UPnP media renderer over HTTP and finds such renderers on the local network. Load
 * fetches a device description, takes the first service whose type is AVTransport and records the
 * control URLs of it and of a RenderingControl service in the same service list. Each action
 * method wraps its arguments through Envelope, posts them with Http and reads reply fields with
 * Text by local name, so XML namespace prefixes never matter. DlnaDiscovery sends one SSDP
 * M-SEARCH, gathers LOCATION headers until the timeout, adds any extra locations, then loads each
 * and drops devices whose UDN was already seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace ProjectorCast {
    /// <summary>一台 DLNA 投影仪（媒体渲染器）：通过 UPnP SOAP 控制它的 AVTransport 和 RenderingControl 服务。</summary>
    class DlnaDevice {
        public string Name { get; private set; }
        public string Udn { get; private set; }
        public string Location { get; private set; }
        public string Host { get { return new Uri(Location).Host; } }

        /// <summary>
        /// Service type and absolute control URL of each service; rcType and rcUrl stay null when
        /// the device lists no RenderingControl, which GetVolume and Rc check.
        /// </summary>
        string avtType, avtUrl, rcType, rcUrl;

        public override string ToString() { return Name + "  (" + Host + ")"; }

        /// <summary>读取设备描述；没有 AVTransport 服务时返回 null。</summary>
        internal static DlnaDevice Load(string location) {
            XmlDocument doc = Http(location, null, null);
            string urlBase = Text(doc.DocumentElement, "URLBase");
            // URLBase is optional; when it is missing Text returns "" and relative control URLs
            // resolve against the description URL itself.
            Uri baseUri = new Uri(urlBase.Length > 0 ? urlBase : location);
            foreach (XmlNode svc in doc.SelectNodes("//*[local-name()='service']")) {
                if (!Text(svc, "serviceType").StartsWith("urn:schemas-upnp-org:service:AVTransport:")) continue;
                XmlNode dev = svc.ParentNode.ParentNode;  // device/serviceList/service
                DlnaDevice d = new DlnaDevice { Name = Text(dev, "friendlyName"), Udn = Text(dev, "UDN"), Location = location };
                // Siblings of the matched service are scanned, so the AVTransport entry itself is
                // found again here and sets avtType and avtUrl.
                foreach (XmlNode s in svc.ParentNode.ChildNodes) {
                    string type = Text(s, "serviceType");
                    string url = new Uri(baseUri, Text(s, "controlURL")).ToString();
                    if (type.StartsWith("urn:schemas-upnp-org:service:AVTransport:")) { d.avtType = type; d.avtUrl = url; }
                    if (type.StartsWith("urn:schemas-upnp-org:service:RenderingControl:")) { d.rcType = type; d.rcUrl = url; }
                }
                return d;
            }
            return null;
        }

        // ------------------------------------------------------------------ AVTransport

        public void SetUri(string url, string metadata) {
            // Both values become XML text inside the envelope, so the metadata, itself DIDL-Lite
            // XML, is escaped as a whole rather than embedded as elements.
            Avt("SetAVTransportURI", "<CurrentURI>" + Esc(url) + "</CurrentURI><CurrentURIMetaData>" + Esc(metadata) + "</CurrentURIMetaData>");
        }
        public void Play() { Avt("Play", "<Speed>1</Speed>"); }
        public void Pause() { Avt("Pause", ""); }
        public void Stop() { Avt("Stop", ""); }
        public void Seek(TimeSpan t) { Avt("Seek", "<Unit>REL_TIME</Unit><Target>" + FormatTime(t) + "</Target>"); }

        public string GetState() { return Text(Avt("GetTransportInfo", ""), "CurrentTransportState"); }

        public void GetPosition(out TimeSpan pos, out TimeSpan dur) {
            XmlNode r = Avt("GetPositionInfo", "");
            pos = ParseTime(Text(r, "RelTime"));
            dur = ParseTime(Text(r, "TrackDuration"));
        }

        // ------------------------------------------------------------------ RenderingControl

        /// <summary>Master 音量；设备没有 RenderingControl 时返回 -1。</summary>
        public int GetVolume() {
            if (rcUrl == null) return -1;
            return int.Parse(Text(Rc("GetVolume", ""), "CurrentVolume"));
        }
        /// <summary>
        /// v is sent as given; without RenderingControl, Rc throws NotSupportedException here,
        /// unlike GetVolume, which returns -1.
        /// </summary>
        public void SetVolume(int v) { Rc("SetVolume", "<DesiredVolume>" + v + "</DesiredVolume>"); }
        public void SetMute(bool m) { Rc("SetMute", "<DesiredMute>" + (m ? "1" : "0") + "</DesiredMute>"); }

        // ------------------------------------------------------------------ 时间

        public static string FormatTime(TimeSpan t) {
            // Hours come from TotalHours so they do not wrap at a day: 25 h 3 min 4 s becomes
            // "25:03:04".
            return string.Format("{0:00}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds);
        }

        /// <summary>"H:MM:SS" 或 "H:MM:SS.fff"；"NOT_IMPLEMENTED"、空串等 → 0。</summary>
        internal static TimeSpan ParseTime(string s) {
            // The fraction is dropped before splitting, so "0:01:02.500" gives "0", "01", "02" and
            // 62 seconds.
            string[] p = s.Split('.')[0].Split(':');
            int h, m, sec;
            if (p.Length != 3 || !int.TryParse(p[0], out h) || !int.TryParse(p[1], out m) || !int.TryParse(p[2], out sec)) return TimeSpan.Zero;
            return new TimeSpan(h, m, sec);
        }

        // ------------------------------------------------------------------ SOAP

        XmlNode Avt(string action, string args) { return Http(avtUrl, avtType + "#" + action, Envelope(avtType, action, args)); }

        XmlNode Rc(string action, string args) {
            if (rcUrl == null) throw new NotSupportedException(L.T("该设备不支持音量控制。", "This device has no volume control."));
            return Http(rcUrl, rcType + "#" + action, Envelope(rcType, action, "<Channel>Master</Channel>" + args));
        }

        static string Envelope(string service, string action, string args) {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">"
                + "<s:Body><u:" + action + " xmlns:u=\"" + service + "\"><InstanceID>0</InstanceID>" + args
                + "</u:" + action + "></s:Body></s:Envelope>";
        }

        /// <summary>GET（body 为 null）或 SOAP POST；SOAP 错误抛出带设备错误说明的异常。</summary>
        static XmlDocument Http(string url, string soapAction, string body) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Proxy = null;           // 局域网设备，不走系统代理
            req.Timeout = req.ReadWriteTimeout = 5000;
            req.KeepAlive = false;
            if (body != null) {
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.Method = "POST";
                req.ContentType = "text/xml; charset=\"utf-8\"";
                req.Headers["SOAPACTION"] = "\"" + soapAction + "\"";
                // With Expect100Continue off, the body goes out at once instead of waiting for a
                // 100 Continue reply.
                req.ServicePoint.Expect100Continue = false;
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            XmlDocument doc = new XmlDocument();
            try {
                using (WebResponse resp = req.GetResponse()) doc.Load(resp.GetResponseStream());
                return doc;
            } catch (WebException ex) {
                if (ex.Response == null) throw;
                // A SOAP fault comes back with an error status, which GetResponse throws as
                // WebException, so its body is parsed for the UPnP errorCode; a non-XML body or
                // one without errorCode leads to the original WebException.
                try { doc.Load(ex.Response.GetResponseStream()); } catch (XmlException) { throw ex; }
                string code = Text(doc, "errorCode");
                if (code.Length == 0) throw;
                throw new Exception("UPnP " + L.T("错误 ", "error ") + code + L.T("：", ": ") + Text(doc, "errorDescription"));
            }
        }

        static string Text(XmlNode n, string name) {
            // Finds the first descendant at any depth whose local name matches; name goes into the
            // XPath as is, and every caller shown passes a fixed name.
            XmlNode x = n.SelectSingleNode(".//*[local-name()='" + name + "']");
            return x != null ? x.InnerText.Trim() : "";
        }

        static string Esc(string s) { return System.Security.SecurityElement.Escape(s); }
    }

    /// <summary>SSDP 搜索局域网中的 DLNA 投影仪。</summary>
    static class DlnaDiscovery {
        const string SearchTarget = "urn:schemas-upnp-org:service:AVTransport:1";

        /// <summary>SSDP 地址：环境变量 PROJECTORCAST_SSDP_ADDRESS，默认组播地址 239.255.255.250。</summary>
        static IPAddress SsdpAddress {
            get {
                string a = Environment.GetEnvironmentVariable("PROJECTORCAST_SSDP_ADDRESS");
                return IPAddress.Parse(string.IsNullOrEmpty(a) ? "239.255.255.250" : a);
            }
        }

        public static List<DlnaDevice> Discover(int timeoutMs, IPAddress unicast, string[] extraLocations) {
            List<string> locations = new List<string>();
            IPEndPoint to = new IPEndPoint(unicast ?? SsdpAddress, 1900);
            byte[] msg = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: " + to + "\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + SearchTarget + "\r\n\r\n");
            using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Any, 0))) {
                u.Send(msg, msg.Length, to);
                DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
                while (DateTime.Now < end) {
                    // ReceiveTimeout is the time left, at least 1 ms, because a value of 0 would
                    // mean waiting without limit.
                    u.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds);
                    IPEndPoint from = null;
                    byte[] r;
                    try { r = u.Receive(ref from); } catch (SocketException) { continue; }  // 超时，或 Windows 上的 ICMP“端口不可达”
                    foreach (string line in Encoding.ASCII.GetString(r).Split('\n')) {
                        if (!line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase)) continue;
                        string loc = line.Substring(9).Trim();
                        if (!locations.Contains(loc)) locations.Add(loc);
                    }
                }
            }
            if (extraLocations != null) {
                foreach (string loc in extraLocations) if (!locations.Contains(loc)) locations.Add(loc);
            }

            List<DlnaDevice> found = new List<DlnaDevice>();
            foreach (string loc in locations) {
                DlnaDevice d;
                try { d = DlnaDevice.Load(loc); } catch { continue; }
                if (d == null) continue;
                bool dup = false;
                // One device may answer with several locations, so devices are told apart by UDN;
                // devices with no UDN element all share "", so only the first of them is kept.
                foreach (DlnaDevice f in found) if (f.Udn == d.Udn) dup = true;
                if (!dup) found.Add(d);
            }
            return found;
        }
    }
}
