/*
 * Static declarations of four cdecl functions exported by vdevice.dll; MainWindow's buttons call
 * them and ignore the int results.
 */
using System.Runtime.InteropServices;

namespace WPFDXGISharpDX {
    class VDevManager {
        [DllImport("vdevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AddVAdapter(int serialNo, uint prefResIdx);

        [DllImport("vdevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int RemVAdapter(int serialNo);

        [DllImport("vdevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AddVMon(uint idx, int prefMode);

        [DllImport("vdevice.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int RemVMon(uint idx);
    }
}
