namespace Win32.Shared.Interfaces
{
    using System;

    using SharpDX.DXGI;
    using SharpDX.Direct3D11;
    using Device = SharpDX.Direct3D11.Device;

    /// <summary>
    /// A desktop capture source: started on a device, polled for frames, then stopped.
    /// </summary>
    public interface ICaptureMethod : IDisposable
    {
        bool IsCapturing { get; }

        void StartCapture(IntPtr hWnd, Device device, Factory factory, ref OutputDescription desktopDesc);

        Texture2D TryGetNextFrameAsTexture2D(Device device, ref OutputDuplicateFrameInformation frameInfo, ref Texture2D ptrShape, ref OutputDuplicatePointerShapeInformation ShapeInfo);

        void StopCapture();
    }
}
