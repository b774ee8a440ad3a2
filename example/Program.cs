using System;
using sslcore;

namespace Example
{
	internal static class Program
	{
		private static int Main()
		{
			try
			{
				Console.WriteLine(new CoreIdProvider().GetCoreID());
				return 0;
			}
			catch (TypeInitializationException refusal)
			{
				// The licence check refused: name the type whose initializer failed and why.
				Console.WriteLine("Licence check refused " + refusal.TypeName + ": " + refusal.GetBaseException().Message);
				return 1;
			}
		}
	}
}
