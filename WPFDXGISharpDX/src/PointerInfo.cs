/*
 * Plain holder for mouse pointer data: shape bytes and size, shape information, position,
 * visibility and a last timestamp.
 */
using SharpDX;
using SharpDX.DXGI;

namespace WPFDXGISharpDX {
    //used for pointer property
    internal class PointerInfo {

        public byte[] PtrShapeBuffer;
        public OutputDuplicatePointerShapeInformation ShapeInfo;
        public Point Position;
        public bool Visible;
        public int BufferSize;
        public long LastTimeStamp;
    }
}
