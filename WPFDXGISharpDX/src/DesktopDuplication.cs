/*
 * Captures one monitor's image through DXGI desktop duplication and gives it back as a GPU
 * texture, together with a separate texture of the mouse pointer. StartCapture finds the output
 * whose device name equals SourceName, duplicates it on the given device and creates a copy
 * surface of the same size. Each call to TryGetNextFrameAsTexture2D then acquires a frame, copies
 * it into that surface, updates pointer state through GetMouse and rebuilds the pointer texture
 * through DrawMouse. For masked pointer shapes, DrawMouse calls ProcessMonoMask, which reads back
 * the desktop pixels under the pointer. The duplication, the surface and PtrInfo carry state from
 * call to call, so StartCapture must run before frames are requested, and StopCapture or Dispose
 * releases them.
 */
#define DXGI_1_2

namespace WPFDXGISharpDX
{
    using System;
    using Win32.Shared.Interfaces;

    using SharpDX.DXGI;
    using SharpDX.Direct3D11;
    using SharpDX;
    using Device = SharpDX.Direct3D11.Device;

    /// <summary>
    /// One duplication session lives in the two fields below. The texture handed back for each
    /// frame is always the same m_SharedSurf object, overwritten by the next successful frame and
    /// released by StopCapture.
    /// </summary>
    internal class DesktopDuplication : ICaptureMethod, IDisposable
    {
        // Direct 3D
        private OutputDuplication _duplication = null;

        /// <summary>
        /// Target of every frame copy, created in StartCapture at the duplicated mode's size. When
        /// a frame times out or fails it keeps the last copied image, and ProcessMonoMask reads the
        /// pixels under the pointer from it.
        /// </summary>
        SharpDX.Direct3D11.Texture2D m_SharedSurf = null;

        // Get rid of system resources
        public void Dispose()
        {
            // Make sure everything is destroyed.
            this.StopCapture();
        }

        /// <summary>
        /// True after any StartCapture, even one that matched no output, and false again only after
        /// StopCapture.
        /// </summary>
        public bool IsCapturing { get; private set; } = false;

        public string SourceName { get; set; }

        /// <summary>
        /// Stays null until StartCapture matches an output. After that it carries pointer position,
        /// visibility, last update timestamp, shape bytes and shape info from frame to frame.
        /// </summary>
        public PointerInfo PtrInfo { get; private set; } = null;

        /// <summary>
        /// Starts the capture.
        /// </summary>
        /// <param name="hWnd">Not Used.</param>
        public void StartCapture(IntPtr hWnd, Device device, Factory factory, ref SharpDX.DXGI.OutputDescription desktopDesc)
        {
            #region Creating Output Duplication

            // Now Duplicate output from desktop; a duplication disposed by an earlier stop is
            // dropped, so no match leaves it null.
            this._duplication = null;
            // Adapters and their outputs are enumerated through Factory1, and each one is disposed
            // by its using at the end of its iteration.
            using (var f = factory.QueryInterface<Factory1>())
            {
                foreach (var adapter in f.Adapters)
                using (adapter)
                {                  
                    foreach (var output in adapter.Outputs)
                    using (output)
                    {
                        // Plain string equality, so the match is exact and case-sensitive, and a
                        // null SourceName matches nothing.
                        if (output.Description.DeviceName == this.SourceName)
                        {
                            // The caller's description changes only on a match and keeps its old
                            // value otherwise.
                            desktopDesc = output.Description;
                            using (var output1 = output.QueryInterface<Output1>())
                            {
                                this._duplication = output1.DuplicateOutput(device);
                                // This break leaves only the output loop; the adapter loop goes
                                // on, and outputs of later adapters are still compared.
                                break;
                            }
                        }
                    }
                }
            }

            // Set even when no output has that name, so the one render loop still owns the session
            // and runs with null frames until it is stopped.
            IsCapturing = true;
            if (this._duplication == null)
            {
                return;
            }

            // CopyResource needs a destination of the same size and a compatible format as the
            // acquired frame, so width and height come from the duplication's current mode.
            Texture2DDescription texdes = new Texture2DDescription
            {
                ArraySize = 1,
                BindFlags = BindFlags.ShaderResource | SharpDX.Direct3D11.BindFlags.RenderTarget,
                Width = this._duplication.Description.ModeDescription.Width,
                Height = this._duplication.Description.ModeDescription.Height,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = Format.B8G8R8A8_UNorm,
                MipLevels = 1,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
            };
            m_SharedSurf = new Texture2D(device, texdes);

            // A new PointerInfo on each start clears position, visibility, timestamp and the shape
            // buffer from any earlier session.
            PtrInfo = new PointerInfo();

            #endregion
            return;
        }


        /// <summary>
        /// Returns null when no duplication exists, when no new frame arrives within 100 ms, or
        /// when acquiring or copying throws a failing SharpDX result; otherwise it returns
        /// m_SharedSurf. Through the ref parameters it also hands back the frame metadata, a newly
        /// built pointer texture and the current shape info.
        /// </summary>
        public Texture2D TryGetNextFrameAsTexture2D(Device device, ref SharpDX.DXGI.OutputDuplicateFrameInformation frameInfo, ref Texture2D ptrShape, ref SharpDX.DXGI.OutputDuplicatePointerShapeInformation ShapeInfo)
        {
            if (this._duplication == null)
            {
                return null;
            }

            SharpDX.DXGI.Resource desktopResource = null;

            try
            {
                // Waits at most 100 ms. When the desktop has not changed, this throws a
                // SharpDXException carrying WaitTimeout instead of returning.
                this._duplication.AcquireNextFrame(100, out frameInfo, out desktopResource);

                // Copy the desktop image into the shared surface
                using (var input = desktopResource.QueryInterface<SharpDX.Direct3D11.Texture2D>())
                {
                    // Runs on the immediate context and overwrites the whole surface with the new
                    // frame.
                    device.ImmediateContext.CopyResource(input, m_SharedSurf);
                }

                desktopResource.Dispose();
            }
            catch (SharpDXException e)
            {
                // After a timeout no frame is held, so the method returns before ReleaseFrame.
                if (e.ResultCode.Code == SharpDX.DXGI.ResultCode.WaitTimeout.Result.Code)
                {
                    return null;
                }
                else if (e.ResultCode.Failure)
                {
                    return null;
                }
            }

            // The return code is not checked, so if the shape fetch fails, the previous shape
            // stays in PtrInfo.
            GetMouse(frameInfo);

            // Runs on every frame, not only when the shape changes. For masked shapes the result
            // then reflects the desktop pixels of this frame.
            DrawMouse(device, ref ptrShape);


            ShapeInfo = PtrInfo.ShapeInfo;

            if (desktopResource != null)
            {
                desktopResource.Dispose();
            }

            try
            {
                // The acquired frame must be released before the next AcquireNextFrame. Errors
                // here are only written to the console.
                this._duplication.ReleaseFrame();
            }
            catch
            {
                System.Console.WriteLine("ReleaseFrame exception");
            }


            return m_SharedSurf;
        }



        /// <summary>
        /// Clips the pointer rectangle to the desktop, copies that region of m_SharedSurf into a
        /// CPU-readable staging texture and maps it. Each visible pixel is then combined with the
        /// shape's masks into InitBuffer32, a buffer laid out shapeWidth pixels wide. A monochrome
        /// shape stores an AND bitmap above a XOR bitmap, one bit per pixel, each half of Height;
        /// otherwise the shape holds 32-bit pixels whose alpha byte acts as the mask.
        /// </summary>
        private unsafe int ProcessMonoMask(SharpDX.Direct3D11.Device device, bool IsMono, ref uint[] InitBuffer32)
        {
            // Take texture
            Texture2DDescription frameDescriptor = m_SharedSurf.Description;

            int desktopWidth = frameDescriptor.Width;
            int desktopHeight = frameDescriptor.Height;

            int desktopX = this.PtrInfo.Position.X;
            int desktopY = this.PtrInfo.Position.Y;

            int textureWidth = 0;
            // Worked example: a 32-wide shape at desktopX -10 gives 22 visible columns; at
            // desktopX 1900 on a 1920-wide desktop it gives 20.
            if (desktopX < 0)
            {
                textureWidth = desktopX + this.PtrInfo.ShapeInfo.Width;
            }
            else if ((desktopX + this.PtrInfo.ShapeInfo.Width) > desktopWidth)
            {
                textureWidth = desktopWidth - desktopX;
            }
            else
            {
                textureWidth = this.PtrInfo.ShapeInfo.Width;
            }
            if (IsMono)
            {
                this.PtrInfo.ShapeInfo.Height = this.PtrInfo.ShapeInfo.Height / 2;
            }
            int textureHeight = 0;
            if (desktopY < 0)
            {
                textureHeight = (desktopY + this.PtrInfo.ShapeInfo.Height);
            }
            else if ((desktopY + this.PtrInfo.ShapeInfo.Height) > desktopHeight)
            {
                textureHeight = (desktopHeight - desktopY);
            }
            else
            {
                textureHeight = this.PtrInfo.ShapeInfo.Height;
            }
            if (IsMono)
            {
                this.PtrInfo.ShapeInfo.Height = this.PtrInfo.ShapeInfo.Height * 2;
            }
            // Where the visible part begins on the desktop, clamped to 0 for a pointer hanging off
            // the top or left edge.
            int desktopTextureStartX = (desktopX < 0) ? 0 : desktopX;
            int desktopTextureStartY = (desktopY < 0) ? 0 : desktopY;

            // The staging texture has the full shape size, but only the clipped region is copied
            // in, to its top-left corner.
            Texture2DDescription texDesc = new Texture2DDescription
            {
                Width = this.PtrInfo.ShapeInfo.Width,
                Height = (IsMono) ? this.PtrInfo.ShapeInfo.Height / 2 : this.PtrInfo.ShapeInfo.Height,
                MipLevels = 1,
                ArraySize = 1,

                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CpuAccessFlags = CpuAccessFlags.Read,
                OptionFlags = ResourceOptionFlags.None,
            };

            SharpDX.Direct3D11.Texture2D textureToMap = new SharpDX.Direct3D11.Texture2D(device, texDesc);
            // The arguments are left, top, front, right, bottom and back, with right and bottom
            // exclusive. For a pointer at (1900, 5) with 20 by 32 visible pixels, the region is x
            // 1900 to 1920 and y 5 to 37.
            ResourceRegion resourceRegion = new ResourceRegion(desktopTextureStartX, desktopTextureStartY, 0, desktopTextureStartX + textureWidth, desktopTextureStartY + textureHeight, 1);

            device.ImmediateContext.CopySubresourceRegion(m_SharedSurf, 0, resourceRegion, textureToMap, 0);

            using (var surfaceConverter = textureToMap.QueryInterface<Surface>())
            {
                textureToMap.Dispose();
                DataRectangle dr = surfaceConverter.Map(SharpDX.DXGI.MapFlags.Read);
                uint* desktopTexture = (uint*)dr.DataPointer.ToPointer();
                // Pitch is in bytes, and mapped rows may be padded beyond the width, so pixel rows
                // are stepped by Pitch/4 uints.
                uint desktopTextureStride = (uint)(dr.Pitch / 4);

                // Offset into the shape at which the visible part starts: desktopX of -10 skips
                // the shape's first 10 columns.
                uint desktopStartIndexX = (uint)((desktopX < 0) ? (-1 * desktopX) : 0);
                uint desktopStartIndexY = (uint)((desktopY < 0) ? (-1 * desktopY) : 0);

                // The loops cover only the clipped, on-screen part; the buffer keeps the full
                // shape size that DrawMouse uploads, with that part at its place in the shape.
                int shapeHeight = this.PtrInfo.ShapeInfo.Height;
                int shapeWidth = this.PtrInfo.ShapeInfo.Width;
                if (IsMono)
                {
                    shapeHeight /= 2;
                }
                InitBuffer32 = new uint[shapeWidth * shapeHeight * 4];
                System.Array.Clear(InitBuffer32, 0, InitBuffer32.Length);
                if (IsMono)
                {
                    for (int row = 0; row < textureHeight; row++)
                    {
                        byte Mask = 0x80;
                        // Picks the bit of the starting column. With desktopStartIndexX 10, the
                        // mask starts at 0x80 >> 2 = 0x20 in byte 10/8 = 1 of each mask row.
                        Mask = (byte)(Mask >> (byte)(desktopStartIndexX % 8));
                        for (int col = 0; col < textureWidth; col++)
                        {
                            // Get And and Xor bits
                            byte AndBit = (byte)(this.PtrInfo.PtrShapeBuffer[((col + desktopStartIndexX) / 8) + ((row + desktopStartIndexY) * this.PtrInfo.ShapeInfo.Pitch)] & Mask);
                            // The XOR bitmap lies Height/2 rows below the AND bitmap; Height is
                            // back to full at this point, and Pitch is the byte width of one mask
                            // row.
                            byte XorBit = (byte)(this.PtrInfo.PtrShapeBuffer[((col + desktopStartIndexX) / 8) + ((row + desktopStartIndexY + (this.PtrInfo.ShapeInfo.Height / 2)) * this.PtrInfo.ShapeInfo.Pitch)] & Mask);

                            // AND 1 with XOR 0 leaves the desktop pixel unchanged, and AND 1 with
                            // XOR 1 inverts its colour. AND 0 clears the colour to black, and XOR
                            // 1 then makes it white. The desktop pixel's alpha byte is kept in
                            // every case.
                            uint AndMask = (AndBit != 0) ? 0xFFFFFFFF : 0xFF000000;
                            uint XorMask = (uint)((XorBit != 0) ? 0x00FFFFFF : 0);
                            // The desktop pixel is read at (row, col) because the clipped region
                            // sits at the staging texture's origin. The result is written at shape
                            // coordinates.
                            InitBuffer32[((row + desktopStartIndexY) * shapeWidth) + col + desktopStartIndexX] = (*((uint*)((byte*)desktopTexture + ((row * desktopTextureStride) + col) * 4)) & AndMask) ^ XorMask;

                            // Move to the next pixel's bit; after the lowest bit, start again at the
                            // top bit of the next byte.
                            if (Mask == 0x01)
                            {
                                Mask = 0x80;
                            }
                            else
                            {
                                Mask = (byte)(Mask >> 1);
                            }
                        }
                    }
                }
                else
                {
                    // It is color so just do a copy
                    uint[] texture = new uint[this.PtrInfo.BufferSize / 4];

                    // Copies BufferSize rounded down to whole uints. Shape pixels are then indexed
                    // with the shape's Pitch/4 as row stride.
                    System.Buffer.BlockCopy(this.PtrInfo.PtrShapeBuffer, 0, texture, 0, texture.Length * 4);


                    for (int row = 0; row < textureHeight; row++)
                    {
                        for (int col = 0; col < textureWidth; col++)
                        {
                            // Set up mask
                            uint MaskVal = 0xFF000000 & texture[col + desktopStartIndexX + ((row + desktopStartIndexY) * (this.PtrInfo.ShapeInfo.Pitch / 4))];
                            // If the shape pixel's alpha byte is non-zero, its colour is XORed
                            // with the desktop pixel; if it is zero, the shape colour replaces the
                            // desktop pixel. In both cases alpha is forced to 0xFF, since ^ binds
                            // tighter than |.
                            if (MaskVal != 0)
                            {
                                // Mask was 0xFF
                                InitBuffer32[((row + desktopStartIndexY) * shapeWidth) + col + desktopStartIndexX] = (*((uint*)((byte*)desktopTexture + ((row * desktopTextureStride) + col) * 4))) ^ texture[(col + desktopStartIndexX) + ((row + desktopStartIndexY) * (this.PtrInfo.ShapeInfo.Pitch / 4))] | 0xFF000000;
                            }
                            else
                            {
                                // Mask was 0x00
                                InitBuffer32[((row + desktopStartIndexY) * shapeWidth) + col + desktopStartIndexX] = texture[(col + desktopStartIndexX) + ((row + desktopStartIndexY) * (this.PtrInfo.ShapeInfo.Pitch / 4))] | 0xFF000000;
                            }
                        }
                    }
                }

                surfaceConverter.Unmap();
                surfaceConverter.Dispose();
            }

            // Always returns 0.
            return 0;
        }


        /// <summary>
        /// Builds the pointer texture at the shape's width, and at half its height for monochrome
        /// shapes. A colour shape is uploaded as is with the shape's own pitch, while other types
        /// go through ProcessMonoMask and are uploaded with a pitch of Width*4. A SharpDXException
        /// is only logged, and ptrShape then keeps its earlier value. Always returns 0.
        /// </summary>
        private int DrawMouse(SharpDX.Direct3D11.Device device, ref Texture2D ptrShape)
        {
            Texture2DDescription texDesc = new Texture2DDescription
            {
                ArraySize = 1,
                BindFlags = BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                Format = Format.B8G8R8A8_UNorm,
                Height = (this.PtrInfo.ShapeInfo.Type == (int)OutputDuplicatePointerShapeType.Monochrome) ? this.PtrInfo.ShapeInfo.Height / 2 : this.PtrInfo.ShapeInfo.Height,
                MipLevels = 1,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                Width = this.PtrInfo.ShapeInfo.Width,
            };

            try
            {
                // A colour shape is uploaded directly; the other types are masked and
                // need the desktop pixels under the pointer.
                if (this.PtrInfo.ShapeInfo.Type == (int)OutputDuplicatePointerShapeType.Color)
                {
                    // Wraps the managed shape bytes in a pinned, read-only stream. It can be
                    // disposed right after, because Direct3D copies initial data into the texture
                    // when the texture is created.
                    SharpDX.DataStream stream = DataStream.Create<byte>(this.PtrInfo.PtrShapeBuffer, true, false, 0, true);
                    DataRectangle rect = new DataRectangle
                    {
                        DataPointer = stream.DataPointer,
                        Pitch = this.PtrInfo.ShapeInfo.Pitch,
                    };

                    ptrShape = new SharpDX.Direct3D11.Texture2D(device, texDesc, new[] { rect });

                    stream.Dispose();
                }
                else // We need to deal with masking
                {
                    bool IsMono = (this.PtrInfo.ShapeInfo.Type == (int)OutputDuplicatePointerShapeType.Monochrome);
                    uint[] InitBuffer32 = null;
                    ProcessMonoMask(device, IsMono, ref InitBuffer32);

                    // Create mask texture
                    SharpDX.DataStream stream = DataStream.Create<uint>(InitBuffer32, true, false, 0, true);
                    DataRectangle rect = new DataRectangle
                    {
                        DataPointer = stream.DataPointer,
                        Pitch = this.PtrInfo.ShapeInfo.Width * 4,
                    };
                    ptrShape = new SharpDX.Direct3D11.Texture2D(device, texDesc, new[] { rect });

                    stream.Dispose();

                }
            }
            catch (SharpDXException e)
            {
                System.Console.WriteLine(e.ResultCode.ToString());
            }
            return 0;
        }

        /// <summary>
        /// Gets the mouse info and updates the local mouse information.
        /// </summary>
        /// <param name="FrameInfo">The frame information.</param>
        /// <returns>Error code. -1 on error, 0 on success</returns>
        private unsafe int GetMouse(SharpDX.DXGI.OutputDuplicateFrameInformation FrameInfo)
        {
            // A non-zero mouse update timestamp indicates that there is a mouse position update and optionally a shape change
            if (FrameInfo.LastMouseUpdateTime == 0)
            {
                // Without a mouse update, both position and shape are left as they were.
                return 0;
            }

            bool UpdatePosition = true;

            // Make sure we don't update pointer position wrongly
            // If pointer is invisible, make sure we did not get an update from another output that the last time that said pointer
            // was visible, if so, don't set it to invisible or update.

            if (FrameInfo.PointerPosition.Visible && this.PtrInfo.Visible && (this.PtrInfo.LastTimeStamp > FrameInfo.LastMouseUpdateTime))
            {
                UpdatePosition = false;
            }

            // If two outputs both say they have a visible, only update if new update has newer timestamp
            if (UpdatePosition)
            {
                // Position, timestamp and visibility are always updated together, so later
                // timestamp comparisons refer to the stored position.
                this.PtrInfo.Position.X = FrameInfo.PointerPosition.Position.X;
                this.PtrInfo.Position.Y = FrameInfo.PointerPosition.Position.Y;
                this.PtrInfo.LastTimeStamp = FrameInfo.LastMouseUpdateTime;
                this.PtrInfo.Visible = FrameInfo.PointerPosition.Visible;
            }

            // No new shape
            if (FrameInfo.PointerShapeBufferSize == 0)
            {
                return 0;
            }

            // The buffer only grows, so BufferSize can exceed the size of the current shape.
            if (FrameInfo.PointerShapeBufferSize > this.PtrInfo.BufferSize)
            {
                if (this.PtrInfo.PtrShapeBuffer != null)
                {
                    this.PtrInfo.PtrShapeBuffer = null;
                }

                this.PtrInfo.PtrShapeBuffer = new byte[FrameInfo.PointerShapeBufferSize];

                if (this.PtrInfo.PtrShapeBuffer == null)
                {
                    this.PtrInfo.BufferSize = 0;
                    return -1;
                }

                // Update buffer size
                this.PtrInfo.BufferSize = FrameInfo.PointerShapeBufferSize;
            }


            try
            {
                // Get shape
                OutputDuplicatePointerShapeInformation ShapeInfo;
                fixed (byte* data = this.PtrInfo.PtrShapeBuffer)
                {
                    // Fills the buffer and the shape info; the reported required size is not used.
                    this._duplication.GetFramePointerShape(FrameInfo.PointerShapeBufferSize, (IntPtr)(data), out int NeededBufferSize, out ShapeInfo);
                }

                this.PtrInfo.ShapeInfo = ShapeInfo;
            }
            catch (SharpDXException)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Also runs from Dispose. The null-conditional calls let it run when StartCapture matched
        /// no output and created nothing.
        /// </summary>
        public void StopCapture()
        {
            this._duplication?.Dispose();
            m_SharedSurf?.Dispose();
            this.IsCapturing = false;
       
        }
    }
}
