/*
 * Builds a numbered list of the screens Windows Forms reports and adds the monitor name and
 * connector type that the Windows display-configuration API gives for each. GetMonitors first asks
 * QueryTargets for a map from GDI device name to target details over the active display paths. It
 * then walks Screen.AllScreens and joins each screen to that map by its DeviceName. A screen with
 * no entry keeps a null name and connection and IsInternal false, and Title and Detail then leave
 * those parts out.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ProjectorCast
{
    internal class MonitorInfo
    {
        /// <summary>
        /// Position in GetMonitors' list, starting at 1 and following Screen.AllScreens order
        /// rather than any number Windows shows.
        /// </summary>
        public int Number;
        public Screen Screen;
        /// <summary>
        /// FriendlyName and Connection stay null when QueryTargets had no path for this screen;
        /// Connection is also null for an output type ConnectionName does not know.
        /// </summary>
        public string FriendlyName;
        public string Connection;
        public bool IsInternal;

        public string DeviceName { get { return Screen.DeviceName; } }
        public bool IsPrimary { get { return Screen.Primary; } }

        public string Title
        {
            get
            {
                // For example Number 2, FriendlyName "Monitor A" and a primary screen give
                // "Display 2: Monitor A (primary)" in English.
                string t = L.T("显示器 ", "Display ") + Number;
                if (!string.IsNullOrEmpty(FriendlyName)) t += L.T("：", ": ") + FriendlyName;
                if (IsPrimary) t += L.T("（主显示器）", " (primary)");
                return t;
            }
        }

        public string Detail
        {
            get
            {
                // Bounds are in pixels, so a 1920 by 1080 screen on HDMI reads "1920×1080 · HDMI".
                string d = Screen.Bounds.Width + "×" + Screen.Bounds.Height;
                if (!string.IsNullOrEmpty(Connection)) d += " · " + Connection;
                return d;
            }
        }

        public override string ToString() { return Title + "  (" + Detail + ")"; }
    }

    internal static class DisplayHelper
    {
        public static List<MonitorInfo> GetMonitors()
        {
            Dictionary<string, Native.DISPLAYCONFIG_TARGET_DEVICE_NAME> targets = QueryTargets();
            List<MonitorInfo> result = new List<MonitorInfo>();
            foreach (Screen s in Screen.AllScreens)
            {
                MonitorInfo m = new MonitorInfo { Number = result.Count + 1, Screen = s };
                Native.DISPLAYCONFIG_TARGET_DEVICE_NAME t;
                if (targets.TryGetValue(s.DeviceName, out t))
                {
                    m.FriendlyName = t.monitorFriendlyDeviceName;
                    m.Connection = ConnectionName(t.outputTechnology);
                    m.IsInternal = IsInternalTechnology(t.outputTechnology);
                }
                result.Add(m);
            }
            return result;
        }

        // GDI device name (\\.\DISPLAY1) → the monitor on that source, from the active display paths.
        static Dictionary<string, Native.DISPLAYCONFIG_TARGET_DEVICE_NAME> QueryTargets()
        {
            Dictionary<string, Native.DISPLAYCONFIG_TARGET_DEVICE_NAME> map =
                new Dictionary<string, Native.DISPLAYCONFIG_TARGET_DEVICE_NAME>(StringComparer.OrdinalIgnoreCase);
            uint pathCount, modeCount;
            // Any nonzero return code ends the query with an empty map, so GetMonitors still lists
            // every screen, only without names.
            if (Native.GetDisplayConfigBufferSizes(Native.QDC_ONLY_ACTIVE_PATHS, out pathCount, out modeCount) != 0) return map;
            Native.DISPLAYCONFIG_PATH_INFO[] paths = new Native.DISPLAYCONFIG_PATH_INFO[pathCount];
            Native.DISPLAYCONFIG_MODE_INFO[] modes = new Native.DISPLAYCONFIG_MODE_INFO[modeCount];
            // pathCount and modeCount are passed by ref and come back as the number of entries
            // actually filled, which is what the loop below uses.
            if (Native.QueryDisplayConfig(Native.QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0) return map;

            // Each active path pairs a source (the GDI view that Screen reports) with a target
            // (the monitor); two device-info requests turn their ids into names.
            for (int i = 0; i < pathCount; i++)
            {
                Native.DISPLAYCONFIG_SOURCE_DEVICE_NAME source = new Native.DISPLAYCONFIG_SOURCE_DEVICE_NAME();
                source.header.type = Native.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;
                source.header.size = System.Runtime.InteropServices.Marshal.SizeOf(source);
                source.header.adapterId = paths[i].sourceInfo.adapterId;
                source.header.id = paths[i].sourceInfo.id;
                if (Native.DisplayConfigGetDeviceInfo(ref source) != 0) continue;

                Native.DISPLAYCONFIG_TARGET_DEVICE_NAME target = new Native.DISPLAYCONFIG_TARGET_DEVICE_NAME();
                target.header.type = Native.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
                target.header.size = System.Runtime.InteropServices.Marshal.SizeOf(target);
                target.header.adapterId = paths[i].targetInfo.adapterId;
                target.header.id = paths[i].targetInfo.id;
                if (Native.DisplayConfigGetDeviceInfo(ref target) != 0) continue;

                // When several active paths share one source, as when a display is duplicated onto
                // two monitors, the first path's monitor is kept.
                if (!map.ContainsKey(source.viewGdiDeviceName)) map[source.viewGdiDeviceName] = target;
            }
            return map;
        }

        static string ConnectionName(int technology)
        {
            switch (technology)
            {
                case 0: return "VGA";
                case 1: return "S-Video";
                case 2: return L.T("复合视频", "Composite");
                case 3: return L.T("分量视频", "Component");
                case 4: return "DVI";
                case 5: return "HDMI";
                case 10: return "DisplayPort";
                case 12: return "UDI";
                case 15: return L.T("Miracast 无线", "Miracast (wireless)");
                case 16: case 17: return L.T("间接显示", "Indirect");
                default: return IsInternalTechnology(technology) ? L.T("内置屏幕", "Internal") : null;
            }
        }

        // LVDS, embedded DisplayPort, embedded UDI, or the "internal" bit.
        static bool IsInternalTechnology(int technology)
        {
            // 0x80000000 does not fit in int, hence the unchecked cast to match the signed field
            // it is compared with.
            return technology == 6 || technology == 11 || technology == 13 || technology == unchecked((int)0x80000000);
        }
    }
}
