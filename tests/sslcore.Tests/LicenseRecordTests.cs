using System;
using Licensing;
using Xunit;

namespace sslcore.Tests
{
	/// <summary>
	/// The rules of the stored licence record that run without the hidden strings.
	/// </summary>
	public class LicenseRecordTests
	{
		[Fact]
		public void ParseDateReadsYearMonthDayAndRejectsShortText()
		{
			LicenseKeyProvider.LicenseRecord record = new LicenseKeyProvider.LicenseRecord();
			Assert.Equal(new DateTime(2024, 3, 15), record.ParseDate("20240315"));
			Assert.Throws<ArgumentOutOfRangeException>(() => record.ParseDate("2024031"));
		}

		[Fact]
		public void DecryptLicenseThrowsOnBadBase64()
		{
			LicenseKeyProvider.LicenseRecord record = new LicenseKeyProvider.LicenseRecord();
			Assert.Throws<FormatException>(() => record.DecryptLicense("not base64!", new byte[32], new byte[16]));
		}
	}
}
