// Stand-in for SharpDX.Windows.RenderLoop from the SharpDX.Desktop package, which no registry
// here serves: only the members the capture loop calls. It pumps the thread's window messages
// for each frame and ends the loop once the control is disposed.
using System;
using System.Windows.Forms;

namespace SharpDX.Windows
{
    public class RenderLoop : IDisposable
    {
        private readonly Control control;

        public RenderLoop(Control control)
        {
            this.control = control;
        }

        /// <summary>
        /// Processes pending window messages, then tells whether the control is still alive.
        /// </summary>
        public bool NextFrame()
        {
            Application.DoEvents();
            return !control.IsDisposed;
        }

        public void Dispose()
        {
        }
    }
}
