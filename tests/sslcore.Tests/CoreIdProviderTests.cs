using System;
using System.Security;
using sslcore;
using Xunit;

namespace sslcore.Tests
{
	public class CoreIdProviderTests
	{
		/// <summary>
		/// A rebuilt assembly fails LicenseKeyProvider's integrity check, so LicenseManager refuses
		/// CoreIdProvider before GetCoreID can run.
		/// </summary>
		[Fact]
		public void GetCoreIdIsRefusedByTheIntegrityCheck()
		{
			TypeInitializationException refusal = Assert.Throws<TypeInitializationException>(() => new CoreIdProvider().GetCoreID());
			Assert.Equal("sslcore.CoreIdProvider", refusal.TypeName);
			bool providerFailed = false;
			for (Exception inner = refusal.InnerException; inner != null; inner = inner.InnerException)
			{
				TypeInitializationException failed = inner as TypeInitializationException;
				providerFailed |= failed != null && failed.TypeName == "Licensing.LicenseKeyProvider";
			}
			Assert.True(providerFailed);
			SecurityException integrityFailure = Assert.IsType<SecurityException>(refusal.GetBaseException());
			Assert.Contains("integrity check", integrityFailure.Message);
		}
	}
}
