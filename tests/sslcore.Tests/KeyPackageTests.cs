using System.Security.Cryptography;
using System.Text;
using Licensing;
using Xunit;

namespace sslcore.Tests
{
	public class KeyPackageTests
	{
		[Fact]
		public void VerifyDataAcceptsAnRsaSha1SignatureAndRejectsChangedData()
		{
			byte[] data = Encoding.UTF8.GetBytes("licence reply");
			using (RSACryptoServiceProvider signer = new RSACryptoServiceProvider(1024))
			{
				byte[] signature = signer.SignData(data, "SHA1");
				LicenseKeyProvider.KeyPackage package = new LicenseKeyProvider.KeyPackage(1024);
				package.FromXmlString(signer.ToXmlString(false));
				Assert.True(package.VerifyData(data, signature));
				data[0] ^= 1;
				Assert.False(package.VerifyData(data, signature));
			}
		}
	}
}
