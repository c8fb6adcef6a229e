/*
 * PlaylistItem describes one entry, a local file or a link. MediaTypes maps file extensions to
 * MIME types, builds the open-dialog filter from the same table and writes the DIDL-Lite item that
 * describes a video to a renderer.
 */
using System;
using System.Collections.Generic;
using System.Security;

namespace ProjectorCast {
    /// <summary>播放列表中的一项：本机文件（Path）或网络链接（Url）。</summary>
    class PlaylistItem {
        public string Path { get; set; }
        public string Url { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public bool IsUrl { get { return Url != null; } }
    }

    /// <summary>视频类型：扩展名 → MIME，以及发给投影仪的 DIDL-Lite 元数据。</summary>
    static class MediaTypes {
        // DLNA.ORG_OP=01：可按字节范围跳转；FLAGS：流式传输、DLNA 1.5
        public const string DlnaFeatures = "DLNA.ORG_OP=01;DLNA.ORG_CI=0;DLNA.ORG_FLAGS=01700000000000000000000000000000";

        static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { ".mp4", "video/mp4" }, { ".m4v", "video/mp4" }, { ".mkv", "video/x-matroska" }, { ".avi", "video/x-msvideo" },
            { ".mov", "video/quicktime" }, { ".wmv", "video/x-ms-wmv" }, { ".flv", "video/x-flv" }, { ".webm", "video/webm" },
            { ".ts", "video/mp2t" }, { ".m2ts", "video/mp2t" }, { ".mpg", "video/mpeg" }, { ".mpeg", "video/mpeg" },
            { ".3gp", "video/3gpp" }, { ".m3u8", "application/vnd.apple.mpegurl" }
        };

        public static string FileFilter {
            get {
                string exts = "";
                // Gives for example "Video files|*.mp4;*.m4v;…|All files|*.*".
                foreach (string e in types.Keys) exts += (exts.Length > 0 ? ";*" : "*") + e;
                return L.T("视频文件", "Video files") + "|" + exts + "|" + L.T("所有文件", "All files") + "|*.*";
            }
        }

        public static bool IsMedia(string path) { return types.ContainsKey(Extension(path)); }

        public static string Mime(string pathOrUrl) {
            string m;
            return types.TryGetValue(Extension(pathOrUrl), out m) ? m : "video/mp4";  // 不认识的按 mp4 发，投影仪大多能自己识别
        }

        static string Extension(string s) {
            int q = s.IndexOfAny(new char[] { '?', '#' });
            if (q >= 0 && s.Contains("://")) s = s.Substring(0, q);
            int dot = s.LastIndexOf('.');
            return dot > s.LastIndexOfAny(new char[] { '/', '\\' }) ? s.Substring(dot) : "";
        }

        public static string Didl(string name, string url, string mime, long size, bool local) {
            // Local files advertise the server's byte-range features and carry a size attribute;
            // links get "*" and no size.
            string info = "http-get:*:" + mime + ":" + (local ? DlnaFeatures : "*");
            return "<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\""
                + " xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\"><item id=\"1\" parentID=\"0\" restricted=\"1\">"
                + "<dc:title>" + SecurityElement.Escape(name) + "</dc:title><upnp:class>object.item.videoItem</upnp:class>"
                + "<res protocolInfo=\"" + SecurityElement.Escape(info) + "\"" + (local ? " size=\"" + size + "\"" : "") + ">"
                + SecurityElement.Escape(url) + "</res></item></DIDL-Lite>";
        }
    }
}
