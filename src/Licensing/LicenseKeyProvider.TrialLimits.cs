/*
 * Enforces trial limits for a licence provider through three nested checkers, each called by a
 * timer. Each checker holds settings, a licence record it saves back, and a usage counter, and
 * takes the shared SyncRoot lock for every check. UsageLimitChecker compares the last check date
 * with a next-check date. DayLimitChecker adds elapsed days to LicenseCount, and RunLimitChecker
 * adds one run per call. Once a limit is hit and the counter allows, a checker sets the
 * coordinator state, saves it, disposes its timer and may show a filled-in message, disable the
 * main window and end the process. The file also declares a LicenseManager validator, a minimal
 * License, GetAdaptersInfo structures and an RSA key holder.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace Licensing
{
	internal partial class LicenseKeyProvider : LicenseProvider
	{
		/// <summary>
		/// Date-based checker; UsageCounter and ExpiryTimer are assigned from outside after
		/// construction and must be set before the first callback, since CheckUsage uses both
		/// without null checks.
		/// </summary>
		private class UsageLimitChecker
		{
			public UsageLimitChecker(LicenseSource settings, LicenseRecord state, Type targetType, byte[] firstBlob, byte[] secondBlob)
			{
				this.settings = settings;
				this.state = state;
				this.targetType = targetType;
				this.firstBlob = firstBlob;
				this.secondBlob = secondBlob;
			}

			/// <summary>
			/// Clears the static Instance slot even when no timer was ever assigned.
			/// </summary>
			public void StopTimer()
			{
				if (this.ExpiryTimer != null)
				{
					this.ExpiryTimer.Dispose();
				}
				LicenseKeyProvider.UsageLimitChecker.Instance = null;
			}

			/// <summary>
			/// Has the TimerCallback shape; the argument is ignored. Monitor.Enter with the ref
			/// flag lets the finally block release the lock only if it was actually taken.
			/// </summary>
			internal void CheckUsage(object e)
			{
				bool flag = false;
				object obj = null;
				try
				{
					Monitor.Enter(obj = LicenseKeyProvider.SyncRoot, ref flag);
					// LastCheckDate only moves forward: if the clock reads earlier than the stored
					// date, nothing is overwritten or saved, so setting the clock back does not
					// move the stored date back.
					if (DateTime.Compare(DateTime.Now, this.state.LastCheckDate) >= 0)
					{
						this.state.LastCheckDate = DateTime.Now;
						LicenseKeyProvider.SaveLicense(ref this.state, this.targetType, true, null);
					}
					if (this.state.LastCheckDate >= this.settings.NextCheckDate)
					{
						// The counter rises at most once per checker instance, however many times
						// the timer fires after the limit is reached.
						if (!this.countedThisRun)
						{
							this.UsageCounter.CurrentCount++;
							this.countedThisRun = true;
						}
						// With FeatureFlag41 the limit acts only when CurrentCount reaches
						// MaxCount, so with MaxCount 3 the third counted checker triggers it.
						// Without the flag, the first count is enough.
						if ((this.settings.FeatureFlag41 && this.UsageCounter.MaxCount <= this.UsageCounter.CurrentCount) || (!this.settings.FeatureFlag41 && this.UsageCounter.CurrentCount > 0))
						{
							// Any exception from the enforcement steps below is swallowed, so the
							// callback returns normally and finally still releases the lock.
							try
							{
								if (this.settings != null && this.settings.FeatureFlag10)
								{
									AppDomainHooks.LicenseCoordinator.Current().SetState(LicenseResults.LicenseState.RunLimitExceeded);
								}
								else
								{
									AppDomainHooks.LicenseCoordinator.Current().SetState(LicenseResults.LicenseState.Expired);
								}
								// The two storage checks are independent; for any other storage
								// location the new state is set but not persisted here.
								if (AppDomainHooks.LicenseCoordinator.Current().GetStorageLocation() == Storage.StorageLocation.HDD)
								{
									AppDomainHooks.LicenseCoordinator.Current().SaveStateToDisk(AppDomainHooks.LicenseCoordinator.Current().GetState());
								}
								if (AppDomainHooks.LicenseCoordinator.Current().GetStorageLocation() == Storage.StorageLocation.ExternalAssembly)
								{
									AppDomainHooks.LicenseCoordinator.Current().SaveStateToAssembly(AppDomainHooks.LicenseCoordinator.Current().GetState());
								}
								// Disposing the timer stops later callbacks, so enforcement runs
								// once per checker.
								this.ExpiryTimer.Dispose();
								if (this.settings.FeatureFlag47)
								{
									string text = this.settings.MessageText02;
									// Placeholders are filled with DateTime.ToString output, which
									// follows the current culture.
									text = text.Replace(LicenseKeyProvider.KeyNames.ConfigValue19, this.settings.NextCheckDate.ToString());
									text = text.Replace(LicenseKeyProvider.KeyNames.ConfigValue20, DateTime.Now.ToString());
									if (this.settings.FeatureFlag44)
									{
										if (LicenseKeyProvider.IsEnabled)
										{
											// Starts a repeating timer with a 30000 ms (30 s)
											// period and SelectedIndex as its first delay.
											LicenseKeyProvider.BeaconTimerHandler.RestartTimer = new Timer(new LicenseKeyProvider.BeaconTimerHandler().Restart, null, LicenseKeyProvider.SelectedIndex, 30000);
										}
										try
										{
											// Errors from disabling the main window are ignored,
											// so the message is still shown.
											LicenseKeyProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
										}
										catch
										{
										}
									}
									// ShowMessage runs while SyncRoot is held, so the other
									// checkers' callbacks wait until it returns.
									LicenseKeyProvider.ShowMessage(text);
								}
								if (this.settings.FeatureFlag44)
								{
									try
									{
										// Exit code 1; both paths return, and finally still runs.
										LicenseKeyProvider.TerminateProcess(LicenseKeyProvider.GetCurrentProcess(), 1);
										return;
									}
									catch
									{
										return;
									}
								}
							}
							catch
							{
							}
						}
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(obj);
					}
				}
			}

			internal static LicenseKeyProvider.UsageLimitChecker Instance;

			internal Timer ExpiryTimer;

			internal LicenseKeyProvider.UsageCounter UsageCounter;

			private LicenseKeyProvider.LicenseSource settings;

			private LicenseKeyProvider.LicenseRecord state;

			private Type targetType;

			private byte[] firstBlob = new byte[0];

			private byte[] secondBlob = new byte[0];

			private bool countedThisRun;
		}

		/// <summary>
		/// Day-count checker. ExpiryDate serves as the midnight stamp of the last day counted, and
		/// LicenseCount as the running total of days used.
		/// </summary>
		private class DayLimitChecker
		{
			public DayLimitChecker(LicenseSource settings, LicenseRecord state, Type targetType, byte[] firstBlob, byte[] secondBlob)
			{
				this.settings = settings;
				this.state = state;
				this.targetType = targetType;
				this.firstBlob = firstBlob;
				this.secondBlob = secondBlob;
			}

			public void StopTimer()
			{
				if (this.DayCheckTimer != null)
				{
					this.DayCheckTimer.Dispose();
				}
				LicenseKeyProvider.DayLimitChecker.Instance = null;
			}

			/// <summary>
			/// Same locking and enforcement pattern as CheckUsage, driven by elapsed whole days
			/// instead of a check date.
			/// </summary>
			internal void CheckDays(object e)
			{
				bool flag = false;
				object obj = null;
				try
				{
					Monitor.Enter(obj = LicenseKeyProvider.SyncRoot, ref flag);
					int licenseCount = this.state.LicenseCount;
					// True whenever at least one whole day separates now from the stamp, in either
					// direction.
					if (licenseCount != this.state.LicenseCount + Math.Abs(DateTime.Now.Subtract(this.state.ExpiryDate).Days))
					{
						DateTime now = DateTime.Now;
						// Days are added only when the clock is past the stamp. If the clock is
						// behind, the stamp is reset without adding days. Example: stamp at
						// midnight of day D, now D+2 at 10:00, Days is 2, so LicenseCount grows by
						// 2.
						if (now.CompareTo(this.state.ExpiryDate) > 0)
						{
							this.state.LicenseCount += Math.Abs(DateTime.Now.Subtract(this.state.ExpiryDate).Days);
						}
						now = DateTime.Now;
						// Truncating to midnight makes the next comparison count whole days from
						// the start of today.
						DateTime expiryDate = new DateTime(now.Year, DateTime.Now.Month, DateTime.Now.Day);
						this.state.ExpiryDate = expiryDate;
						AppDomainHooks.LicenseCoordinator.Current().SetDaysUsed(this.state.LicenseCount);
						LicenseKeyProvider.SaveLicense(ref this.state, this.targetType, true, null);
					}
					// Strict comparison: with MaxDevices 30 the limit acts from a count of 31.
					if (this.state.LicenseCount > this.settings.MaxDevices)
					{
						if (!this.countedThisRun)
						{
							this.UsageCounter.CurrentCount++;
							this.countedThisRun = true;
						}
						if ((this.settings.FeatureFlag41 && this.UsageCounter.MaxCount <= this.UsageCounter.CurrentCount) || (!this.settings.FeatureFlag41 && this.UsageCounter.CurrentCount > 0))
						{
							try
							{
								if (this.settings != null && this.settings.FeatureFlag10)
								{
									AppDomainHooks.LicenseCoordinator.Current().SetState(LicenseResults.LicenseState.RunLimitExceeded);
								}
								else
								{
									AppDomainHooks.LicenseCoordinator.Current().SetState(LicenseResults.LicenseState.Expired);
								}
								if (AppDomainHooks.LicenseCoordinator.Current().GetStorageLocation() == Storage.StorageLocation.HDD)
								{
									AppDomainHooks.LicenseCoordinator.Current().SaveStateToDisk(AppDomainHooks.LicenseCoordinator.Current().GetState());
								}
								if (AppDomainHooks.LicenseCoordinator.Current().GetStorageLocation() == Storage.StorageLocation.ExternalAssembly)
								{
									AppDomainHooks.LicenseCoordinator.Current().SaveStateToAssembly(AppDomainHooks.LicenseCoordinator.Current().GetState());
								}
								this.DayCheckTimer.Dispose();
								if (this.settings.FeatureFlag46)
								{
									// Inside this branch LicenseCount exceeds MaxDevices, so the
									// clamp makes the remaining value 0.
									int num = this.settings.MaxDevices - this.state.LicenseCount;
									if (num < 0)
									{
										num = 0;
									}
									string text = this.settings.MessageText01;
									text = text.Replace(LicenseKeyProvider.KeyNames.ConfigValue15, this.state.LicenseCount.ToString());
									text = text.Replace(LicenseKeyProvider.KeyNames.ConfigValue18, this.settings.MaxDevices.ToString());
									text = text.Replace(LicenseKeyProvider.KeyNames.ConfigValue16, num.ToString());
									if (this.settings.FeatureFlag44)
									{
										if (LicenseKeyProvider.IsEnabled)
										{
											LicenseKeyProvider.BeaconTimerHandler.RestartTimer = new Timer(new LicenseKeyProvider.BeaconTimerHandler().Restart, null, LicenseKeyProvider.SelectedIndex, 30000);
										}
										try
										{
											LicenseKeyProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
										}
										catch
										{
										}
									}
									LicenseKeyProvider.ShowMessage(text);
								}
								if (this.settings.FeatureFlag44)
								{
									try
									{
										LicenseKeyProvider.TerminateProcess(LicenseKeyProvider.GetCurrentProcess(), 1);
										return;
									}
									catch
									{
										return;
									}
								}
							}
							catch
							{
							}
						}
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(obj);
					}
				}
			}

			internal static LicenseKeyProvider.DayLimitChecker Instance;

			internal Timer DayCheckTimer;

			private LicenseKeyProvider.LicenseSource settings;

			private LicenseKeyProvider.LicenseRecord state;

			internal LicenseKeyProvider.UsageCounter UsageCounter;

			private Type targetType;

			private byte[] firstBlob = new byte[0];

			private byte[] secondBlob = new byte[0];

			private bool countedThisRun;
		}

		/// <summary>
		/// Run-count checker. MinorVersion in the record holds the number of counted runs.
		/// </summary>
		private class RunLimitChecker
		{
			public void StopTimer()
			{
				if (this.RunCheckTimer != null)
				{
					this.RunCheckTimer.Dispose();
				}
				LicenseKeyProvider.RunLimitChecker.Instance = null;
			}

			public RunLimitChecker(LicenseSource settings, LicenseRecord state, Type targetType, byte[] firstBlob, byte[] secondBlob)
			{
				this.settings = settings;
				this.state = state;
				this.targetType = targetType;
				this.firstBlob = firstBlob;
				this.secondBlob = secondBlob;
			}

			/// <summary>
			/// Unlike the other two checkers, this one has no try/catch around the enforcement
			/// steps, so their exceptions propagate to the caller after the lock is released.
			/// </summary>
			internal void CheckRuns(object e)
			{
				bool flag = false;
				object obj = null;
				try
				{
					Monitor.Enter(obj = LicenseKeyProvider.SyncRoot, ref flag);
					// Every call adds one run and saves the record, whether or not the limit is
					// reached.
					this.state.MinorVersion++;
					AppDomainHooks.LicenseCoordinator.Current().SetRunsUsed(this.state.MinorVersion);
					LicenseKeyProvider.SaveLicense(ref this.state, this.targetType, true, null);
					// With RequestTimeout 5, the fifth call reaches the limit.
					if (this.state.MinorVersion >= this.settings.RequestTimeout)
					{
						if (!this.countedThisRun)
						{
							this.UsageCounter.CurrentCount++;
							this.countedThisRun = true;
						}
						if ((this.settings.FeatureFlag41 && this.UsageCounter.MaxCount <= this.UsageCounter.CurrentCount) || (!this.settings.FeatureFlag41 && this.UsageCounter.CurrentCount > 0))
						{
							if (this.settings != null && this.settings.FeatureFlag10)
							{
								AppDomainHooks.LicenseCoordinator.Current().SetState(LicenseResults.LicenseState.RunLimitExceeded);
							}
							else
							{
								AppDomainHooks.LicenseCoordinator.Current().SetState(LicenseResults.LicenseState.Expired);
							}
							if (AppDomainHooks.LicenseCoordinator.Current().GetStorageLocation() == Storage.StorageLocation.HDD)
							{
								AppDomainHooks.LicenseCoordinator.Current().SaveStateToDisk(AppDomainHooks.LicenseCoordinator.Current().GetState());
							}
							if (AppDomainHooks.LicenseCoordinator.Current().GetStorageLocation() == Storage.StorageLocation.ExternalAssembly)
							{
								AppDomainHooks.LicenseCoordinator.Current().SaveStateToAssembly(AppDomainHooks.LicenseCoordinator.Current().GetState());
							}
							this.RunCheckTimer.Dispose();
							if (this.settings.FeatureFlag52)
							{
								// MinorVersion is at least RequestTimeout here, so the clamp makes
								// the remaining value 0.
								int num = this.settings.RequestTimeout - this.state.MinorVersion;
								if (num < 0)
								{
									num = 0;
								}
								string text = this.settings.MessageText06;
								text = text.Replace(LicenseKeyProvider.KeyNames.ConfigValue25, this.state.MinorVersion.ToString());
								text = text.Replace(LicenseKeyProvider.KeyNames.ConfigValue26, this.settings.RequestTimeout.ToString());
								text = text.Replace(LicenseKeyProvider.KeyNames.ConfigValue17, num.ToString());
								if (this.settings.FeatureFlag44)
								{
									if (LicenseKeyProvider.IsEnabled)
									{
										LicenseKeyProvider.BeaconTimerHandler.RestartTimer = new Timer(new LicenseKeyProvider.BeaconTimerHandler().Restart, null, LicenseKeyProvider.SelectedIndex, 30000);
									}
									try
									{
										LicenseKeyProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
									}
									catch
									{
									}
								}
								LicenseKeyProvider.ShowMessage(text);
							}
							if (this.settings.FeatureFlag44)
							{
								try
								{
									LicenseKeyProvider.TerminateProcess(LicenseKeyProvider.GetCurrentProcess(), 1);
								}
								catch
								{
								}
							}
						}
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(obj);
					}
				}
			}

			internal static LicenseKeyProvider.RunLimitChecker Instance;

			internal Timer RunCheckTimer;

			private LicenseKeyProvider.LicenseSource settings;

			private LicenseKeyProvider.LicenseRecord state;

			internal LicenseKeyProvider.UsageCounter UsageCounter;

			private Type targetType;

			private byte[] firstBlob = new byte[0];

			private byte[] secondBlob = new byte[0];

			private bool countedThisRun;
		}

		/// <summary>
		/// The attribute makes LicenseManager ask LicenseKeyProvider for this type's licence.
		/// Validate throws LicenseException if no licence is granted.
		/// </summary>
		[LicenseProvider(typeof(LicenseKeyProvider))]
		private class LicenseValidator
		{
			private void ValidateLicense()
			{
				LicenseManager.Validate(typeof(LicenseKeyProvider.LicenseValidator));
			}

			public LicenseValidator()
			{
			}
		}

		/// <summary>
		/// License that returns the key it was given. Dispose does nothing, and owner is stored but
		/// not read here.
		/// </summary>
		private class PendingLicense : License
		{
			public PendingLicense(object owner, string licenseKey)
			{
				this.owner = owner;
				this.licenseKey = licenseKey;
			}

			public override string LicenseKey
			{
				get
				{
					return this.licenseKey;
				}
			}

			public override void Dispose()
			{
			}

			private object owner;

			private string licenseKey;
		}

		/// <summary>
		/// The IP_ADAPTER_INFO that GetAdaptersInfo fills. Field order and the SizeConst lengths
		/// must match the native structure, so do not reorder, add or resize fields.
		/// </summary>
		internal struct IP_ADAPTER_INFO
		{
			/// <summary>
			/// Links the native adapter list; IntPtr.Zero ends it.
			/// </summary>
			public IntPtr Next;

			public int ComboIndex;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string AdapterName;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)]
			public string Description;

			public uint AddressLength;

			/// <summary>
			/// Only the first AddressLength bytes of this 8-byte buffer are meaningful.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			public byte[] Address;

			public int Index;

			public uint Type;

			public uint DhcpEnabled;

			public IntPtr CurrentIpAddress;

			public LicenseKeyProvider.IP_ADDR_STRING IpAddressList;

			public LicenseKeyProvider.IP_ADDR_STRING GatewayList;

			public LicenseKeyProvider.IP_ADDR_STRING DhcpServer;

			/// <summary>
			/// A bool field marshals by default as a 4-byte Win32 BOOL, which keeps the following
			/// fields aligned.
			/// </summary>
			public bool HaveWins;

			public LicenseKeyProvider.IP_ADDR_STRING PrimaryWinsServer;

			public LicenseKeyProvider.IP_ADDR_STRING SecondaryWinsServer;

			public int LeaseObtained;

			public int LeaseExpires;
		}

		/// <summary>
		/// Embedded by value in IP_ADAPTER_INFO; Next links further addresses of the same list.
		/// </summary>
		internal struct IP_ADDR_STRING
		{
			public IntPtr Next;

			public LicenseKeyProvider.IP_ADDRESS_STRING IpAddress;

			public LicenseKeyProvider.IP_ADDRESS_STRING IpMask;

			public int Context;
		}

		internal struct IP_ADDRESS_STRING
		{
			/// <summary>
			/// 16 characters fit a dotted IPv4 address of up to 15 characters plus its terminator.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
			public string String;
		}

		internal partial class KeyPackage : RSA
		{
			private const int TwoPrimeVersion = 1;

			private const int MultiPrimeVersion = 2;

			/// <summary>
			/// Static, so one buffer is shared by all instances.
			/// </summary>
			internal static byte[] KeyData;

			internal int KeySize;

			/// <summary>
			/// D, DP, DQ, P, Q and InverseQ hold the private and Chinese-remainder parts of an RSA
			/// key, and Modulus and Exponent hold the public part, as in RSAParameters.
			/// </summary>
			internal LicenseKeyProvider.KeyMaterial D;

			internal LicenseKeyProvider.KeyMaterial DP;

			internal LicenseKeyProvider.KeyMaterial DQ;

			internal LicenseKeyProvider.KeyMaterial P;

			internal LicenseKeyProvider.KeyMaterial Q;

			internal LicenseKeyProvider.KeyMaterial InverseQ;

			internal LicenseKeyProvider.KeyMaterial Modulus;

			internal LicenseKeyProvider.KeyMaterial Exponent;
		}
	}
}
