using System.Runtime.InteropServices;
using SharpDX.Mathematics.Interop;

namespace WPFDXGISharpDX {
    /// <summary>
    /// One quad vertex, laid out as the input layout reads it: position at byte 0, texture
    /// coordinate at byte 12.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Vertex {
        public RawVector3 Position;
        public RawVector2 TexCoord;
    }
}
