using System;
using System.IO;
using System.Text;
using LicenseResults;
using Licensing;
using Storage;

namespace AppDomainHooks
{
	/// <summary>
	/// Holds the process-wide licence state, where a failed state is persisted, and the usage
	/// figures that the trial checkers report. One instance serves the whole process.
	/// </summary>
	internal class LicenseCoordinator
	{
		internal static bool LicenseRequested;

		/// <summary>
		/// Raised whenever the Windows Forms message loop goes idle.
		/// </summary>
		internal static event Action IdleTick;

		internal static event EventHandler StateChanged;

		private static readonly LicenseCoordinator current = new LicenseCoordinator();

		internal bool IsStateCached;

		internal LicenseState CachedState;

		private LicenseState state;

		private StorageLocation storageLocation = StorageLocation.HDD;

		internal int DaysUsed;

		internal int RunsUsed;

		static LicenseCoordinator()
		{
			System.Windows.Forms.Application.Idle += delegate
			{
				Action handler = IdleTick;
				if (handler != null)
				{
					handler();
				}
			};
		}

		internal static LicenseCoordinator Current()
		{
			return current;
		}

		internal void SetState(LicenseState value)
		{
			state = value;
		}

		internal LicenseState GetState()
		{
			return state;
		}

		internal StorageLocation GetStorageLocation()
		{
			return storageLocation;
		}

		/// <summary>
		/// Writes the state's name to a file named after the licence key in the user's temp folder.
		/// </summary>
		internal void SaveStateToDisk(LicenseState value)
		{
			LicenseKeyProvider.WriteFileBytes(Path.Combine(Path.GetTempPath(), LicenseKeyProvider.Description), Encoding.UTF8.GetBytes(value.ToString()));
		}

		/// <summary>
		/// Writes the same file beside the assembly.
		/// </summary>
		internal void SaveStateToAssembly(LicenseState value)
		{
			LicenseKeyProvider.WriteFileBytes(Path.Combine(LicenseKeyProvider.GetLicenseDirectory(null), LicenseKeyProvider.Description), Encoding.UTF8.GetBytes(value.ToString()));
		}

		internal void SetDaysUsed(int days)
		{
			DaysUsed = days;
		}

		internal void SetRunsUsed(int runs)
		{
			RunsUsed = runs;
		}

		internal static void NotifyStateChanged()
		{
			EventHandler handler = StateChanged;
			if (handler != null)
			{
				handler(current, EventArgs.Empty);
			}
		}

		internal static void OnLicenseChecked()
		{
			NotifyStateChanged();
		}

		/// <summary>
		/// Closes the online session registered under key and removes it from the registry.
		/// </summary>
		internal static void RemoveSession(string key)
		{
			LicenseKeyProvider.OnlineSession.CloseSession(key);
		}
	}
}
