// Stand-in for the protection runtime's metadata resolver, which the first commit does not hold.
// It is compiled into sslcore.dll, so the tokens resolve in the module that names them.
using System;

namespace App.Metadata
{
	internal static class MetadataResolver
	{
		/// <summary>
		/// Resolves a TypeDef token of this module, such as 33554434 for row 2.
		/// </summary>
		internal static RuntimeTypeHandle GetTypeHandle(int token)
		{
			return typeof(MetadataResolver).Module.ResolveType(token).TypeHandle;
		}
	}
}
