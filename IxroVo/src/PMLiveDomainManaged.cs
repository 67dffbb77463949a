/*
 * Wraps an unmanaged PMLiveDomainWin_Export pointer given at construction and implements
 * IDisposable, with the public Dispose forwarding to Dispose(true).
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace IxroVo {
#region PMLiveDomain
	public sealed class PMLiveDomainManaged : IDisposable {
		[Description("PMLiveDomain wrapper for managed cpp")]
		[Category("IxroVo")]
		public unsafe PMLiveDomainManaged (PMLiveDomainWin_Export * pExport) {
			m_pPMLiveDomainWin_Export = pExport;
		}

		private unsafe void dbs () {
		}

		/// <summary>
		/// Stored as passed, with no null check, so the caller must keep the pointed-to data alive.
		/// </summary>
		private unsafe PMLiveDomainWin_Export * m_pPMLiveDomainWin_Export;

		protected void Dispose ([MarshalAs (UnmanagedType.U1)] bool disposing) {
		}

		public void Dispose () {
			this.Dispose (true);
			// Tells the garbage collector not to finalize this already disposed object.
			GC.SuppressFinalize (this);
		}
	}
#endregion PMLiveDomain
}
