using System;

namespace IxroVo.Example {
	static class Program {
		static unsafe void Main () {
			// The export lives on this stack frame, so it outlives the wrapper disposed below.
			PMLiveDomainWin_Export export = new PMLiveDomainWin_Export ();
			using (new PMLiveDomainManaged (&export)) {
			}
			Console.WriteLine ("Wrapped a PMLiveDomainWin_Export in PMLiveDomainManaged and disposed it.");
		}
	}
}
