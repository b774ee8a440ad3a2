using System;
using System.ComponentModel;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AppDomainHooks;
using LicenseResults;

namespace Licensing
{
	internal partial class LicenseKeyProvider : LicenseProvider
	{
		/// <summary>
		/// Runs every licence step for type: the stored record, server activation or the offline
		/// licence, the machine key, and the trial limits. unusedText and the last three flags
		/// are call options that no step reads; every caller leaves them at "" and false.
		/// </summary>
		private License ValidateLicense(LicenseContext context, Type type, object instance, bool allowExceptions, bool supressMessage, bool supressCacheServerCreationPop, bool secureChannel, string unusedText, string licenseName, NetworkCredential clientCrendential, bool unusedFlagA, bool unusedFlagB, bool unusedFlagC)
		{
			if (Source == null)
			{
				Source = new LicenseSource();
			}
			ComputeLicenseKey(true);
			RefreshLicenseState(false);
			LicenseRecord record = null;
			LoadLicense(ref record, null, true);
			LoadFromDisk(ref record, type, licenseName);
			StoreLicense(ref record, null, true);
			if (record == null)
			{
				record = new LicenseRecord();
				SaveLicense(ref record, type, true, licenseName);
			}
			LicenseState state = LicenseState.Invalid;
			if (Source.LicenseNote.Length > 0)
			{
				string endpoint;
				if (!TryActivateOnline(LicenseKeyBlob, SecondaryKeyBlob, Source, Source, ref state, supressMessage, supressCacheServerCreationPop, out endpoint, secureChannel ? SecurityMode.Transport : SecurityMode.None, clientCrendential))
				{
					return Refuse(state, type, instance, allowExceptions);
				}
			}
			else if (Source.LicenseHolder.Length > 0 && !TryDecryptLicenseOffline(LicenseKeyBlob, SecondaryKeyBlob, Encoding.Unicode.GetBytes(record.EncryptLicense(LicenseKeyBlob, SecondaryKeyBlob)), Source, Source, ref state, supressMessage))
			{
				return Refuse(state, type, instance, allowExceptions);
			}
			bool a = false, b = false, c = false, d = false, e = false, f = false;
			if (Source.ProductKey.Length == 29 && !ValidateLicenseKey(Source.AllowedMismatches, Source, ref a, ref b, ref c, ref d, ref e, ref f))
			{
				return Refuse(LicenseState.Invalid, type, instance, allowExceptions);
			}
			// The checkers lock SyncRoot too, so no tick runs before its timer field is set.
			lock (SyncRoot)
			{
				UsageCounter counter = new UsageCounter();
				if (UsageLimitChecker.Instance == null)
				{
					UsageLimitChecker.Instance = new UsageLimitChecker(Source, record, type, LicenseKeyBlob, SecondaryKeyBlob) { UsageCounter = counter };
					UsageLimitChecker.Instance.ExpiryTimer = new System.Threading.Timer(UsageLimitChecker.Instance.CheckUsage, null, 0, 60000);
				}
				if (DayLimitChecker.Instance == null)
				{
					DayLimitChecker.Instance = new DayLimitChecker(Source, record, type, LicenseKeyBlob, SecondaryKeyBlob) { UsageCounter = counter };
					DayLimitChecker.Instance.DayCheckTimer = new System.Threading.Timer(DayLimitChecker.Instance.CheckDays, null, 0, 60000);
				}
				if (RunLimitChecker.Instance == null)
				{
					// Fires once, so each start of the process counts one run.
					RunLimitChecker.Instance = new RunLimitChecker(Source, record, type, LicenseKeyBlob, SecondaryKeyBlob) { UsageCounter = counter };
					RunLimitChecker.Instance.RunCheckTimer = new System.Threading.Timer(RunLimitChecker.Instance.CheckRuns, null, 0, Timeout.Infinite);
				}
			}
			LicenseCoordinator.Current().SetState(LicenseState.Valid);
			return new PendingLicense(this, Description);
		}

		/// <summary>
		/// Records the refusal; with allowExceptions it throws, otherwise the null licence makes
		/// LicenseManager refuse.
		/// </summary>
		private License Refuse(LicenseState state, Type type, object instance, bool allowExceptions)
		{
			LicenseCoordinator.Current().SetState(state);
			if (allowExceptions)
			{
				throw new LicenseException(type, instance, GetLicenseErrorMessage(type.Name));
			}
			return null;
		}

		internal static void ShowMessage(string message)
		{
			MessageBox.Show(message);
		}
	}
}
