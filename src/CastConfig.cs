/*
 * Groups a mode flag, a native window handle and three strings as mutable public fields.
 */
using System;

namespace ProjectorCast
{
    internal class CastConfig
    {
        public bool WindowMode;
        public IntPtr Hwnd;
        public string SourceDevice;
        public string TargetDevice;
        public string SourceName;
    }
}
