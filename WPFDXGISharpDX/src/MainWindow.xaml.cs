/*
 * Shows the desktop of a chosen DXGI output in a WinForms panel hosted in the WPF window, and
 * calls a virtual display device through buttons. The monitor combo box lists every adapter's
 * outputs and is refilled on device arrival, device removal or display change messages.
 * Button_Click builds a Direct3D 11 device and swap chain on a new panel, then runs the render
 * loop in place, drawing each captured frame as a full-screen quad and, when enabled, the pointer
 * as a blended quad. Two static events link these paths: mre_renderloop ends the loop, and
 * mre_thread reports that teardown finished so capture can restart.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using SharpDX.Windows;
using Win32.Shared;

namespace WPFDXGISharpDX {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {

        /// <summary>
        /// Only the display change code is named here; HwndHandler compares WM_DEVICECHANGE as a
        /// literal.
        /// </summary>
        internal enum WindowMessage {
            WM_DISPLAYCHANGE = 0x007E,
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow() {
            InitializeComponent();
            
            // Initialize the monitor list
            InitMonitorList();
        }

        /// <summary>
        /// Set to make the render loop in Button_Click exit on its next frame; Button_Click resets it
        /// before starting capture, so a signal left over from an earlier stop is dropped.
        /// </summary>
        static ManualResetEvent mre_renderloop = new ManualResetEvent(false);
        /// <summary>
        /// Set by Button_Click only after every Direct3D object is disposed; the InitMonitorList
        /// worker waits on it before queueing a restart, then resets it. Both events are static, so
        /// all MainWindow instances share them.
        /// </summary>
        static ManualResetEvent mre_thread = new ManualResetEvent(false);

        /// <summary>
        /// Source has been initialized
        /// </summary>
        /// <param name="e"></param>
        protected override void OnSourceInitialized(EventArgs e) {
            // The window handle exists only once the source is initialized, so the hook is added
            // here and not in the constructor.
            base.OnSourceInitialized(e);

            var source = System.Windows.Interop.HwndSource.FromHwnd(
                new WindowInteropHelper(this).Handle);

            if (source != null) {
                // Add event handler
                source.AddHook(HwndHandler);
                DeviceNotification.RegisterDeviceNotification(source.Handle, false);
            }
        }

        /// <summary>
        /// Rebuilds the monitor list on device arrival, on device removal complete and on display
        /// change. It always leaves handled false and returns zero, so WPF still processes every
        /// message itself.
        /// </summary>
        IntPtr HwndHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam,
            ref bool handled) {

            if (msg == 0x0219) { // WM_DEVICECHANGE
                int devType = (int)wparam;
                // For WM_DEVICECHANGE, wparam carries the event code compared below.
                switch (devType) {
                    case 0x8000: // DBT_DEVICEARRIVAL
                        InitMonitorList();
                        break;

                    case 0x8004: // DBT_DEVICEREMOVECOMPLETE
                        InitMonitorList();
                        break;
                }

            }
            if (msg == (int)WindowMessage.WM_DISPLAYCHANGE) {
                InitMonitorList();
            }
            handled = false;
            return IntPtr.Zero;
        }

        /// <summary>
        /// Adds with serial 1001, the same serial the remove button passes, so remove targets the
        /// adapter this button adds. The int result is ignored.
        /// </summary>
        private void Button_Click_AddAdapter(object sender, RoutedEventArgs e) {
            VDevManager.AddVAdapter(1001, 0);
        }
        private void Button_Click_RemoveAdapter(object sender, RoutedEventArgs e) {
            VDevManager.RemVAdapter(1001);
        }
        /// <summary>
        /// Each add button passes an index from 0 to 3 with its own second argument; the matching
        /// remove button passes the same index.
        /// </summary>
        private void Button_Click_AddMonitor_0(object sender, RoutedEventArgs e) {
            VDevManager.AddVMon(0, -1); // IDD_AUTO
        }
        private void Button_Click_AddMonitor_1(object sender, RoutedEventArgs e) {
            VDevManager.AddVMon(1, 0);
        }
        private void Button_Click_AddMonitor_2(object sender, RoutedEventArgs e) {
            VDevManager.AddVMon(2, 12);
        }
        private void Button_Click_AddMonitor_3(object sender, RoutedEventArgs e) {
            VDevManager.AddVMon(3, 25);
        }

        private void Button_Click_RemMonitor_0(object sender, RoutedEventArgs e) {
            VDevManager.RemVMon(0);
        }
        private void Button_Click_RemMonitor_1(object sender, RoutedEventArgs e) {
            VDevManager.RemVMon(1);
        }
        private void Button_Click_RemMonitor_2(object sender, RoutedEventArgs e) {
            VDevManager.RemVMon(2);
        }
        private void Button_Click_RemMonitor_3(object sender, RoutedEventArgs e) {
            VDevManager.RemVMon(3);
        }

        /// <summary>
        /// Holds the last SelectedItem from ComboBoxMonitors_SelectionChanged. While it is empty,
        /// InitMonitorList leaves the list unselected; it becomes null when the selection is
        /// cleared, which still takes the reselect branch.
        /// </summary>
        private string _previousDevice = "";

        // this is the desktop duplication capture method, the default
        private DesktopDuplication _captureMethod = new DesktopDuplication();
        /// <summary>
        /// Flipped by the show/hide button and read on every frame of the render loop.
        /// </summary>
        private bool ShowMouseCursor = true;

        /// <summary>
        /// Output device names in adapter-then-output order, bound as the combo box ItemsSource.
        /// </summary>
        private ObservableCollection<string> monitors = new ObservableCollection<string>();

        /// <summary>
        /// Init monitor selection combobox
        /// </summary>
        private void InitMonitorList() {
            var previousText = _previousDevice;
            // Read before clearing, since that stops the capture.
            var wasCapturing = _captureMethod.IsCapturing;

            monitors.Clear();

            // Each adapter and output is disposed as soon as its name is read, and the factory is
            // disposed after the whole enumeration.
            using (var factory = new Factory1()) {
                foreach (var adapter in factory.Adapters)
                using (adapter) {
                    foreach (var o in adapter.Outputs)
                    using (o) {
                        monitors.Add(o.Description.DeviceName);
                    }
                }
            }
            ComboBoxMonitors.ItemsSource = monitors;
            if (_previousDevice != "") {
                // Reselects the earlier device by name; IndexOf gives -1 when it is gone, leaving
                // nothing selected. A change of selection can raise
                // ComboBoxMonitors_SelectionChanged, which stops capture and disposes the panel.
                ComboBoxMonitors.SelectedIndex = ComboBoxMonitors.Items.IndexOf(previousText);
                var index = ComboBoxMonitors.SelectedIndex;
                // Runs on a pool thread because it blocks on mre_thread until the loop on the UI
                // thread has torn down; Button_Click is then sent back through the dispatcher.
                ThreadPool.QueueUserWorkItem(o => {
                    if (this._captureMethod.IsCapturing) {
                        // Signalled before StopCapture so the loop exits at its next WaitOne(0)
                        // check.
                        mre_renderloop.Set();
                        this._captureMethod.StopCapture();
                    }
                    // Only a capture that was running is restarted; an index of -1 means the
                    // previous device is gone after the change, so capture is not restarted.
                    if (wasCapturing && index != -1) {
                        // The wait ensures the old device, swap chain and panel are disposed
                        // before a new Button_Click builds replacements.
                        mre_thread.WaitOne();
                        this.Dispatcher.BeginInvoke(new Action(() => {
                            this.Button_Click(this, null);
                        }));
                        // Reset so a later restart waits for a fresh teardown signal, not this
                        // one.
                        mre_thread.Reset();
                    }
                });
            } else {
                ComboBoxMonitors.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Recreated by each Button_Click and hosted in FormHost; disposed on selection change and
        /// on window close.
        /// </summary>
        private System.Windows.Forms.Panel form;

        /// <summary>
        /// Handles the Click event of the Button control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Button_Click(object sender, RoutedEventArgs e) {
            // Button_Click does not return until its loop ends, so this keeps a second click from
            // starting another loop while capture runs.
            if (_captureMethod.IsCapturing) return;
            mre_renderloop.Reset();

            form = new System.Windows.Forms.Panel();
            FormHost.Child = form;

            // Sized to the panel's client area at this moment; later size changes are handled in
            // the loop through ResizeBuffers.
            SwapChainDescription swapChainDesc = new SwapChainDescription {
                BufferCount = 2,
                Flags = SwapChainFlags.None,
                IsWindowed = true,
                ModeDescription = new ModeDescription(form.ClientSize.Width, form.ClientSize.Height, new Rational(60, 1), Format.B8G8R8A8_UNorm),
                OutputHandle = form.Handle,
                SampleDescription = new SampleDescription(1, 0),
                SwapEffect = SwapEffect.Discard,
                Usage = Usage.RenderTargetOutput
            };


            SharpDX.Direct3D11.Device.CreateWithSwapChain(DriverType.Hardware, SharpDX.Direct3D11.DeviceCreationFlags.BgraSupport, swapChainDesc, out var device, out var swapChain);
            var swapChain1 = swapChain.QueryInterface<SwapChain1>();

            // Ignore all windows events
            var factory = swapChain1.GetParent<Factory>();
            factory.MakeWindowAssociation(form.Handle, WindowAssociationFlags.IgnoreAll);

            // Compile Vertex and Pixel shaders
            var VertexShaderByteCode = ShaderBytecode.CompileFromFile("./Shader.fx", "VS", "vs_5_0");
            var VertexShader = new VertexShader(device, VertexShaderByteCode);

            var PixelShaderByteCode = ShaderBytecode.CompileFromFile("./Shader.fx", "PS", "ps_5_0");
            var PixelShader = new PixelShader(device, PixelShaderByteCode);

            // POSITION is three floats at offset 0 and TEXCOORD two floats at offset 12, the size
            // of three 4-byte floats before it.
            var layout = new InputLayout(device,
                    VertexShaderByteCode,
                    new[]
                    {
                        new InputElement("POSITION", 0, Format.R32G32B32_Float, 0, 0),
                        new InputElement("TEXCOORD", 0, Format.R32G32_Float, 12, 0),
                    });

            // Slot 0 is used for both the desktop texture and the pointer texture.
            SamplerStateDescription samplerDesc = new SamplerStateDescription {
                AddressU = TextureAddressMode.Wrap,
                AddressV = TextureAddressMode.Wrap,
                AddressW = TextureAddressMode.Wrap,
                Filter = Filter.MinMagMipLinear
            };

            device.ImmediateContext.InputAssembler.InputLayout = layout;
            device.ImmediateContext.VertexShader.Set(VertexShader);
            var samplerState = new SamplerState(device, samplerDesc);
            device.ImmediateContext.PixelShader.SetSampler(0, samplerState);
            device.ImmediateContext.PixelShader.Set(PixelShader);

            device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;

            var backBuffer = SharpDX.Direct3D11.Resource.FromSwapChain<Texture2D>(swapChain1, 0);
            var renderView = new RenderTargetView(device, backBuffer);

            device.ImmediateContext.Rasterizer.SetViewport(0, 0, form.ClientSize.Width, form.ClientSize.Height);
            device.ImmediateContext.OutputMerger.SetTargets(renderView);

            // Standard alpha blending: color = src × srcAlpha + dst × (1 − srcAlpha), so
            // transparent pointer pixels leave the desktop drawn beneath them visible.
            var blendStateDesc = new BlendStateDescription { AlphaToCoverageEnable = false };
            blendStateDesc.RenderTarget[0].IsBlendEnabled = true;
            blendStateDesc.RenderTarget[0].SourceBlend = BlendOption.SourceAlpha;
            blendStateDesc.RenderTarget[0].DestinationBlend = BlendOption.InverseSourceAlpha;
            blendStateDesc.RenderTarget[0].BlendOperation = BlendOperation.Add;
            blendStateDesc.RenderTarget[0].SourceAlphaBlend = BlendOption.One;
            blendStateDesc.RenderTarget[0].DestinationAlphaBlend = BlendOption.InverseSourceAlpha;
            blendStateDesc.RenderTarget[0].AlphaBlendOperation = BlendOperation.Add;
            blendStateDesc.RenderTarget[0].RenderTargetWriteMask = ColorWriteMaskFlags.All;
            var blendState = new BlendState(device, blendStateDesc);
            device.ImmediateContext.OutputMerger.BlendState = blendState;

            // Set by the SizeChanged handler and consumed at the start of the next frame.
            bool isResized = false;
            form.SizeChanged += delegate { isResized = true; };

            // Two triangles covering clip space from -1 to 1; texture v runs downward, so the top
            // edge (y = 1) maps to v = 0.
            var vertices = SharpDX.Direct3D11.Buffer.Create(device, BindFlags.VertexBuffer, new[]
            {
                // First triangle
                new Vertex() {Position = new RawVector3(-1.0f, -1.0f, 0), TexCoord = new RawVector2(0,1)},
                new Vertex() {Position = new RawVector3(-1.0f,  1.0f, 0), TexCoord = new RawVector2(0,0)},
                new Vertex() {Position = new RawVector3(1.0f, -1.0f, 0),  TexCoord = new RawVector2(1,1)},

                // Second triangle
                new Vertex() {Position = new RawVector3(1.0f, -1.0f, 0),  TexCoord = new RawVector2(1,1)},
                new Vertex() {Position = new RawVector3(-1.0f,  1.0f, 0), TexCoord = new RawVector2(0,0)},
                new Vertex() {Position = new RawVector3(1.0f,  1.0f, 0),  TexCoord = new RawVector2(1,0)},
            });
            var vertexBufferBinding = new VertexBufferBinding(vertices, Utilities.SizeOf<Vertex>(), 0);
            // CPU copy reused for the pointer quad; positions are rewritten each frame while the
            // texture coordinates stay as listed.
            var vertexLocalPoints = new Vertex[]
            {
                // First triangle
                new Vertex() {Position = new RawVector3(-1.0f, -1.0f, 0), TexCoord = new RawVector2(0,1)},
                new Vertex() {Position = new RawVector3(-1.0f,  1.0f, 0), TexCoord = new RawVector2(0,0)},
                new Vertex() {Position = new RawVector3(1.0f, -1.0f, 0),  TexCoord = new RawVector2(1,1)},

                // Second triangle
                new Vertex() {Position = new RawVector3(1.0f, -1.0f, 0),  TexCoord = new RawVector2(1,1)},
                new Vertex() {Position = new RawVector3(-1.0f,  1.0f, 0), TexCoord = new RawVector2(0,0)},
                new Vertex() {Position = new RawVector3(1.0f,  1.0f, 0),  TexCoord = new RawVector2(1,0)},
            };
            RawColor4 backgroundColor = new RawColor4(0, 0, 0, 1.0f);
            OutputDuplicateFrameInformation duplicateFrameInformation = new OutputDuplicateFrameInformation();
            OutputDuplicatePointerShapeInformation pointerShapeInfo = new OutputDuplicatePointerShapeInformation();
            Texture2D MousePointerTexture = null;
            // Filled by StartCapture; its DesktopBounds give the output size used to place the
            // pointer.
            OutputDescription desc = new OutputDescription();

            // Start capture after device has been created
            _captureMethod.StartCapture(form.Handle,device, factory, ref desc);
            
            using (var loop = new RenderLoop(form)) {
                // WaitOne(0) only polls the event, so the loop stops either when the panel's loop
                // ends or when mre_renderloop is set.
                while (loop.NextFrame()&&!mre_renderloop.WaitOne(0)) {
                    if (isResized) {
                        // The view and back buffer are released before ResizeBuffers, which needs
                        // no outstanding references to the buffers; Format.Unknown keeps the
                        // current format.
                        Utilities.Dispose(ref backBuffer);
                        Utilities.Dispose(ref renderView);

                        swapChain1.ResizeBuffers(swapChainDesc.BufferCount, form.ClientSize.Width, form.ClientSize.Height, Format.Unknown, SwapChainFlags.None);

                        backBuffer = SharpDX.Direct3D11.Resource.FromSwapChain<Texture2D>(swapChain1, 0);
                        renderView = new RenderTargetView(device, backBuffer);

                        device.ImmediateContext.Rasterizer.SetViewport(0, 0, form.ClientSize.Width, form.ClientSize.Height);
                        device.ImmediateContext.OutputMerger.SetTargets(renderView);
                        isResized = false;
                    }

                    // Try to get duplicated frame within given time is ms
                    var desktopTexture2d = _captureMethod.TryGetNextFrameAsTexture2D(device, ref duplicateFrameInformation, ref MousePointerTexture, ref pointerShapeInfo);

                    // Null means no new frame arrived; nothing is drawn or presented and the loop
                    // moves on.
                    if (desktopTexture2d != null) {
                        device.ImmediateContext.ClearRenderTargetView(renderView, backgroundColor);
                        // Rebinds the full-screen quad each frame, since a pointer draw leaves its
                        // own buffer bound to slot 0.
                        device.ImmediateContext.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);
                        using (var resource = new ShaderResourceView(device, desktopTexture2d))
                            device.ImmediateContext.PixelShader.SetShaderResource(0, resource);
                        // Six vertices, two triangles, one full quad.
                        device.ImmediateContext.Draw(6, 0);

                        //draw cursor
                        if (ShowMouseCursor && MousePointerTexture != null && _captureMethod.PtrInfo.Visible) {
                            // Half the output size maps pixels to clip space. Example: for
                            // 1920×1080, centerX = 960 and centerY = 540; a pointer at x = 480
                            // gives (480 − 960) / 960 = −0.5, and at y = 270 its top edge is −(270
                            // − 540) / 540 = 0.5.
                            int centerX = (desc.DesktopBounds.Right - desc.DesktopBounds.Left) / 2;
                            int centerY = (desc.DesktopBounds.Bottom - desc.DesktopBounds.Top) / 2;
                            int x = _captureMethod.PtrInfo.Position.X;
                            int y = _captureMethod.PtrInfo.Position.Y;
                            int w = pointerShapeInfo.Width;
                            int h = pointerShapeInfo.Height;
                            // A monochrome shape stacks an AND mask over an XOR mask, so only half
                            // its height is the visible pointer.
                            if (pointerShapeInfo.Type == (int)OutputDuplicatePointerShapeType.Monochrome)
                                h = pointerShapeInfo.Height / 2;
                            //set the scale for cursor
                            vertexLocalPoints[0].Position.X = (float)(x - centerX) / centerX;
                            vertexLocalPoints[0].Position.Y = (float)(-1 * (y + h - centerY)) / centerY;
                            vertexLocalPoints[1].Position.X = (float)(x - centerX) / centerX;
                            vertexLocalPoints[1].Position.Y = (float)(-1 * (y - centerY)) / centerY;
                            vertexLocalPoints[2].Position.X = (float)(x + w - centerX) / centerX;
                            vertexLocalPoints[2].Position.Y = (float)(-1 * (y + h - centerY)) / centerY;

                            // The second triangle reuses the corners at indices 2 and 1, sharing
                            // the diagonal with the first.
                            vertexLocalPoints[3].Position = vertexLocalPoints[2].Position;
                            vertexLocalPoints[4].Position = vertexLocalPoints[1].Position;
                            vertexLocalPoints[5].Position.X = (float)(x + w - centerX) / centerX;
                            vertexLocalPoints[5].Position.Y = (float)(-1 * (y - centerY)) / centerY;

                            // A new vertex buffer is built from the updated array every frame the
                            // pointer is drawn.
                            using (var mousevertices = SharpDX.Direct3D11.Buffer.Create(device, BindFlags.VertexBuffer, vertexLocalPoints))
                                device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(mousevertices, Utilities.SizeOf<Vertex>(), 0));

                            using (var resource = new ShaderResourceView(device, MousePointerTexture))
                                device.ImmediateContext.PixelShader.SetShaderResource(0, resource);
                            device.ImmediateContext.Draw(6, 0);
                            MousePointerTexture.Dispose();
                        }
                        // A sync interval of 1 waits for one vertical blank.
                        swapChain1.Present(1, PresentFlags.None, new PresentParameters());
                    } else continue;

                }
            }
            // Runs once the loop ends. Both swapChain and swapChain1 are disposed because
            // QueryInterface returns a separate reference.
            VertexShaderByteCode.Dispose();
            VertexShader.Dispose();
            PixelShaderByteCode.Dispose();
            PixelShader.Dispose();
            vertices.Dispose();
            layout.Dispose();
            samplerState.Dispose();
            blendState.Dispose();
            renderView.Dispose();
            backBuffer.Dispose();
            swapChain.Dispose();
            swapChain1.Dispose();
            device.Dispose();
            factory.Dispose();
            // All disposal finishes before mre_thread is set just below, which is what the
            // InitMonitorList worker waits for.
            form.Dispose();

            // Thread finished its work
            mre_thread.Set();
        }

        /// <summary>
        /// Handles the Closed event of the Window control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void Window_Closed(object sender, EventArgs e) {
            // form stays null until the first Button_Click.
            if (form != null) {
                form.Dispose();
            }
            
        }

        /// <summary>
        /// Handles the SelectionChanged event of the ComboBoxMonitors control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void ComboBoxMonitors_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // SelectedItem is null when the selection is cleared, and _previousDevice then becomes
            // null.
            var deviceName = (string)((ComboBox)sender).SelectedItem;
            _previousDevice = deviceName;
            
            // Any selection change stops capture and drops the panel, so the loop ends and capture
            // waits for the next click. SourceName changes only for a real device name.
            _captureMethod.StopCapture();
            if (form != null)
                form.Dispose();
            if (deviceName != null) {
                _captureMethod.SourceName = deviceName;
            }
        }

        private void Button_Click_Show_Hide_Cursor(object sender, RoutedEventArgs e) {
            ShowMouseCursor = !ShowMouseCursor;
        }

    }
}
