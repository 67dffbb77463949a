namespace IxroVo {
	/// <summary>
	/// The native export that PMLiveDomainManaged points to; managed code reads none of its
	/// members, so it is declared opaque.
	/// </summary>
	public struct PMLiveDomainWin_Export {
	}
}
