namespace Storage
{
	/// <summary>
	/// Where the coordinator persists a failed licence state.
	/// </summary>
	internal enum StorageLocation
	{
		HDD,
		ExternalAssembly
	}
}
