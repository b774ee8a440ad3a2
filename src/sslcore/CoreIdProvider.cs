/*
 * Returns a fingerprint string, and checks the license before the class is first used.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO.Compression;
using App.Metadata;

namespace sslcore
{
    [LicenseProvider(typeof(Licensing.LicenseKeyProvider))]
    public class CoreIdProvider
    {
        static CoreIdProvider()
        {
            // If validation fails, it throws here, so GetCoreID can never run.
            LicenseManager.Validate(Type.GetTypeFromHandle(MetadataResolver.GetTypeHandle(33554434)));
        }

        public string GetCoreID()
        {
            // The seven flags are passed by position.
            return Licensing.LicenseKeyProvider.BuildFingerprint(true, true, false, true, true, false, true);
        }

    }
}
