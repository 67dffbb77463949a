/*
 * Checks that a DesktopDuplication that was never started gives no frame, and that stopping and
 * disposing it leaves IsCapturing false.
 */
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Xunit;

namespace WPFDXGISharpDX.Tests {
    public class DesktopDuplicationTests {
        [Fact]
        public void CaptureNeverStartedGivesNoFrameAndStopsCleanly() {
            var capture = new DesktopDuplication();
            var frameInfo = new OutputDuplicateFrameInformation();
            var shapeInfo = new OutputDuplicatePointerShapeInformation();
            Texture2D pointer = null;

            // Even with a null first argument and no capture running, the call has to return null
            // and not throw.
            Assert.Null(capture.TryGetNextFrameAsTexture2D(null, ref frameInfo, ref pointer, ref shapeInfo));

            capture.StopCapture();
            capture.Dispose();
            Assert.False(capture.IsCapturing);
        }
    }
}
