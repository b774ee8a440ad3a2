namespace LicenseResults
{
	/// <summary>
	/// The outcome of a licence check, as the coordinator records it.
	/// </summary>
	internal enum LicenseState
	{
		Invalid,
		Valid,
		Expired,
		RunLimitExceeded,
		Rejected,
		ConnectionFailed,
		HeartbeatTimeout
	}
}
