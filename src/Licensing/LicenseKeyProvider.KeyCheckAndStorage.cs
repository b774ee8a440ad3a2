/*
 * Checks a product key against machine-derived 29-character codes, and loads or saves an encrypted
 * license record in per-user, per-machine and on-disk locations. ValidateLicenseKey compares six
 * 4-character key segments with a fingerprint, then falls back to a hardware id, a secondary id
 * and a machine key, counting a mismatch only for segments whose feature flag is set. Each load
 * method decrypts any record it finds and keeps, in the ref argument, whichever record has the
 * higher SerialNumber, so several loads can be chained to collect the newest one. SaveLicense
 * writes the same encrypted record to the registry, beside the assembly, into letter-named
 * folders, and under common application data, and each location has its own catch so one failure
 * does not stop the rest.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using ProtectionRuntime;
namespace Licensing
{
	internal partial class LicenseKeyProvider : LicenseProvider
	{
		/// <summary>
		/// The ref flags report per-segment matches against the first fingerprint only: s for
		/// offset 0, o for 5, p for 10, q for 15, r for 20 and t for 25. AllowedMismatches decides
		/// whether to try the next identifier, while e is the limit for the final verdict.
		/// </summary>
		internal static bool ValidateLicenseKey(int e, LicenseSource n, ref bool o, ref bool p, ref bool q, ref bool r, ref bool s, ref bool t)
		{
			// Resetting all outputs first means any early false return leaves every segment flag
			// false.
			o = false;
			p = false;
			q = false;
			r = false;
			s = false;
			t = false;
			string u = BuildFingerprint(n.FeatureFlag06, n.FeatureFlag07, n.FeatureFlag32, n.FeatureFlag29, n.FeatureFlag30, n.FeatureFlag08, true);
			// A length of 29 means six 4-character segments with five separators, so segments
			// start at 0, 5, 10, 15, 20 and 25; any other length rejects the key.
			if (u.Length == 29)
			{
				int v = 0;
				if (n.FeatureFlag30 && n.ProductKey.Substring(0, 4) != u.Substring(0, 4))
				{
					v++;
				}
				if (n.ProductKey.Substring(0, 4) == u.Substring(0, 4))
				{
					s = true;
				}
				if (n.FeatureFlag06 && n.ProductKey.Substring(5, 4) != u.Substring(5, 4))
				{
					v++;
				}
				if (n.ProductKey.Substring(5, 4) == u.Substring(5, 4))
				{
					o = true;
				}
				// The third segment also passes if IsAcceptedThirdSegment accepts it, which counts
				// no mismatch and still sets p.
				if (n.FeatureFlag07 && n.ProductKey.Substring(10, 4) != u.Substring(10, 4) && !IsAcceptedThirdSegment(n.ProductKey.Substring(10, 4)))
				{
					v++;
				}
				if (n.ProductKey.Substring(10, 4) == u.Substring(10, 4))
				{
					p = true;
				}
				else if (IsAcceptedThirdSegment(n.ProductKey.Substring(10, 4)))
				{
					p = true;
				}
				if (n.FeatureFlag32 && n.ProductKey.Substring(15, 4) != u.Substring(15, 4))
				{
					v++;
				}
				if (n.ProductKey.Substring(15, 4) == u.Substring(15, 4))
				{
					q = true;
				}
				if (n.FeatureFlag29 && n.ProductKey.Substring(20, 4) != u.Substring(20, 4) && !IsAcceptedFifthSegment(n.ProductKey.Substring(20, 4)))
				{
					v++;
				}
				if (n.ProductKey.Substring(20, 4) == u.Substring(20, 4))
				{
					r = true;
				}
				else if (IsAcceptedFifthSegment(n.ProductKey.Substring(20, 4)))
				{
					r = true;
				}
				if (n.FeatureFlag08 && n.ProductKey.Substring(25, 4) != u.Substring(25, 4))
				{
					v++;
				}
				if (n.ProductKey.Substring(25, 4) == u.Substring(25, 4))
				{
					t = true;
				}
				// Example: with AllowedMismatches 1 and v at 2 the difference is -1, so the
				// hardware id is tried next. Unlike the first pass, the fallback passes use plain
				// equality and accept no alternative segment values.
				if (n.AllowedMismatches - v < 0)
				{
					u = BuildHardwareId(n.FeatureFlag06, n.FeatureFlag07, n.FeatureFlag32, n.FeatureFlag29, n.FeatureFlag30, n.FeatureFlag08, true);
					// If this id is not 29 characters long, v keeps the count from the previous
					// pass.
					if (u.Length == 29)
					{
						v = 0;
						if (n.FeatureFlag30 && n.ProductKey.Substring(0, 4) != u.Substring(0, 4))
						{
							v++;
						}
						if (n.FeatureFlag06 && n.ProductKey.Substring(5, 4) != u.Substring(5, 4))
						{
							v++;
						}
						if (n.FeatureFlag07 && n.ProductKey.Substring(10, 4) != u.Substring(10, 4))
						{
							v++;
						}
						if (n.FeatureFlag32 && n.ProductKey.Substring(15, 4) != u.Substring(15, 4))
						{
							v++;
						}
						if (n.FeatureFlag29 && n.ProductKey.Substring(20, 4) != u.Substring(20, 4))
						{
							v++;
						}
						if (n.FeatureFlag08 && n.ProductKey.Substring(25, 4) != u.Substring(25, 4))
						{
							v++;
						}
					}
					if (n.AllowedMismatches - v < 0)
					{
						u = BuildSecondaryId(n.FeatureFlag06, n.FeatureFlag07, n.FeatureFlag32, n.FeatureFlag29, n.FeatureFlag30, n.FeatureFlag08, true);
						if (u.Length == 29)
						{
							v = 0;
							if (n.FeatureFlag30 && n.ProductKey.Substring(0, 4) != u.Substring(0, 4))
							{
								v++;
							}
							if (n.FeatureFlag06 && n.ProductKey.Substring(5, 4) != u.Substring(5, 4))
							{
								v++;
							}
							if (n.FeatureFlag07 && n.ProductKey.Substring(10, 4) != u.Substring(10, 4))
							{
								v++;
							}
							if (n.FeatureFlag32 && n.ProductKey.Substring(15, 4) != u.Substring(15, 4))
							{
								v++;
							}
							if (n.FeatureFlag29 && n.ProductKey.Substring(20, 4) != u.Substring(20, 4))
							{
								v++;
							}
							if (n.FeatureFlag08 && n.ProductKey.Substring(25, 4) != u.Substring(25, 4))
							{
								v++;
							}
						}
						if (n.AllowedMismatches - v < 0)
						{
							// The machine key must equal the whole product key, and it must also
							// differ from the decrypted constant; only then is the mismatch count
							// cleared.
							u = GetMachineKey();
							if (n.ProductKey == u && u != CryptoHelpers.DecryptString(230))
							{
								v = 0;
							}
						}
					}
				}
				// Example: with e at 0 and one remaining mismatch, 0 - 1 is negative and the key
				// is rejected.
				if (e - v < 0)
				{
					return false;
				}
			}
			else
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// The ComputedKey entry is read only when o is set. Order does not matter, because the
		/// higher serial wins either way.
		/// </summary>
		internal static void LoadLicense(ref LicenseRecord e, string n, bool o)
		{
			if (o)
			{
				LoadFromRegistry(ref e, n, ComputedKey);
			}
			LoadFromRegistry(ref e, n, Description);
		}
		/// <summary>
		/// A null n tries the primary registry path and then the ConfigValue03 path. Otherwise n is
		/// the base path, and the subkey is opened read-only under CurrentUser.
		/// </summary>
		internal static void LoadFromRegistry(ref LicenseRecord e, string n, string o)
		{
			try
			{
				string p = KeyNames.PrimaryRegistryPath;
				string q = KeyNames.ConfigValue03;
				string r = o + CryptoHelpers.DecryptString(284);
				Microsoft.Win32.RegistryKey s = null;
				s = Microsoft.Win32.Registry.CurrentUser;
				Microsoft.Win32.RegistryKey t = null;
				if (n == null)
				{
					t = s.OpenSubKey(p + r, false);
					if (t == null)
					{
						t = s.OpenSubKey(q + r, false);
					}
				}
				else
				{
					t = s.OpenSubKey(n + r, false);
				}
				if (t != null)
				{
					LicenseRecord u = new LicenseRecord();
					u.DecryptLicense((string)t.GetValue(CryptoHelpers.DecryptString(290)), LicenseKeyBlob, SecondaryKeyBlob);
					// A null e simply takes the new record. On equal serials the existing record
					// is kept, because the comparison is strict.
					if (e == null)
					{
						e = u;
					}
					if (u.SerialNumber > e.SerialNumber)
					{
						e = u;
					}
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// A non-empty o replaces Description as the license file name for both the assembly folder
		/// and the folder search.
		/// </summary>
		internal static void LoadFromDisk(ref LicenseRecord e, Type n, string o)
		{
			string p = Description;
			if (o != null && o.Length > 0)
			{
				p = o;
			}
			try
			{
				if (CryptoHelpers.GetAssemblyLocation(n.Assembly).ToString().Length > 0 && File.Exists(CryptoHelpers.GetAssemblyLocation(n.Assembly).ToString()))
				{
					LicenseRecord q = new LicenseRecord();
					string r = SafeReadString(Path.GetDirectoryName(CryptoHelpers.GetAssemblyLocation(n.Assembly).ToString()), p);
					if (r != null && r.Length > 0)
					{
						q.DecryptLicense(r, LicenseKeyBlob, SecondaryKeyBlob);
						if (e == null)
						{
							e = q;
						}
						if (q.SerialNumber > e.SerialNumber)
						{
							e = q;
						}
					}
				}
			}
			catch
			{
			}
			try
			{
				// The start letter comes from the name's first UTF-8 byte. Example: 'L' is 76,
				// which is above 26, so 76 & 15 gives 12, plus 64 gives 76, and the search begins
				// at 'M'. An empty name throws here, which skips the whole search.
				int s = Encoding.UTF8.GetBytes(p)[0];
				s &= 255;
				if (s > 26)
				{
					s &= 15;
				}
				s += 64;
				SearchDriveForLicense(Environment.GetFolderPath(Environment.SpecialFolder.Personal), p, s, ref e);
				DriveInfo[] t = DriveInfo.GetDrives();
				foreach (DriveInfo u in t)
				{
					try
					{
						// Only ready drives whose format and type match the decrypted strings are
						// searched, and a failing drive skips only itself.
						if (u.IsReady && u.DriveFormat == CryptoHelpers.DecryptString(296) && u.DriveType.ToString().ToUpper() == CryptoHelpers.DecryptString(308))
						{
							SearchDriveForLicense(u.Name, p, s, ref e);
						}
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// Steps through the 26 uppercase letters, starting after o and wrapping from 'Z' (90) to
		/// 'A' (65). It reads only the first directory matching the letter plus the pattern.
		/// </summary>
		private static void SearchDriveForLicense(string e, string n, int o, ref LicenseRecord p)
		{
			try
			{
				byte q = (byte)o;
				for (int r = 0; r < 26; r++)
				{
					q++;
					if (q > 90)
					{
						q = 65;
					}
					string[] s = Directory.GetDirectories(e, Encoding.ASCII.GetString(new byte[]
					{
						q
					}) + CryptoHelpers.DecryptString(322));
					if (s != null && s.Length > 0)
					{
						try
						{
							LicenseRecord t = new LicenseRecord();
							string u = SafeReadString(s[0], n);
							if (u != null && u.Length > 0)
							{
								t.DecryptLicense(u, LicenseKeyBlob, SecondaryKeyBlob);
								if (p == null)
								{
									p = t;
								}
								if (t.SerialNumber > p.SerialNumber)
								{
									p = t;
								}
							}
							// The search stops at the first matching directory, even if it held no
							// readable license.
							break;
						}
						catch
						{
							break;
						}
					}
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// Despite the name, this only reads the common application data files, first under
		/// Description and then under ComputedKey when o is set.
		/// </summary>
		internal static void StoreLicense(ref LicenseRecord e, string n, bool o)
		{
			LoadFromCommonData(ref e, n, Description);
			if (o)
			{
				LoadFromCommonData(ref e, n, ComputedKey);
			}
		}
		/// <summary>
		/// The path joins CommonApplicationData, p and o with no separator, so p must carry any
		/// needed separators. The file text is decoded as UTF-16, matching what SaveLicense writes.
		/// </summary>
		internal static void LoadFromCommonData(ref LicenseRecord e, string n, string o)
		{
			try
			{
				string p = KeyNames.ConfigValue04;
				if (n != null)
				{
					p = n;
				}
				if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + p + o))
				{
					LicenseRecord q = new LicenseRecord();
					q.DecryptLicense(Encoding.Unicode.GetString(ReadFileBytes(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + p + o)), LicenseKeyBlob, SecondaryKeyBlob);
					if (e == null)
					{
						e = q;
					}
					if (q.SerialNumber > e.SerialNumber)
					{
						e = q;
					}
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// A non-empty p replaces Description as the storage name. When o is set, an extra registry
		/// copy is written under ComputedKey.
		/// </summary>
		internal static void SaveLicense(ref LicenseRecord e, Type n, bool o, string p)
		{
			string q = Description;
			if (p != null && p.Length > 0)
			{
				q = p;
			}
			if (o)
			{
				try
				{
					string r = KeyNames.PrimaryRegistryPath;
					string s = ComputedKey + CryptoHelpers.DecryptString(284);
					Microsoft.Win32.RegistryKey t = Microsoft.Win32.Registry.CurrentUser;
					// The first open is read-only and only tests whether the key exists. It is
					// reopened writable afterwards, because SetValue needs write access.
					Microsoft.Win32.RegistryKey u = t.OpenSubKey(r + s, false);
					if (u == null)
					{
						t = Microsoft.Win32.Registry.CurrentUser;
						u = t.CreateSubKey(r + s);
					}
					t = Microsoft.Win32.Registry.CurrentUser;
					u = t.OpenSubKey(r + s, true);
					if (u != null)
					{
						string v = e.EncryptLicense(LicenseKeyBlob, SecondaryKeyBlob);
						u.SetValue(CryptoHelpers.DecryptString(290), v);
						u.Close();
					}
				}
				catch
				{
				}
			}
			try
			{
				string w = KeyNames.PrimaryRegistryPath;
				string x = q + CryptoHelpers.DecryptString(284);
				Microsoft.Win32.RegistryKey y = Microsoft.Win32.Registry.CurrentUser;
				Microsoft.Win32.RegistryKey z = y.OpenSubKey(w + x, false);
				if (z == null)
				{
					y = Microsoft.Win32.Registry.CurrentUser;
					z = y.CreateSubKey(w + x);
				}
				y = Microsoft.Win32.Registry.CurrentUser;
				z = y.OpenSubKey(w + x, true);
				if (z != null)
				{
					string aa = e.EncryptLicense(LicenseKeyBlob, SecondaryKeyBlob);
					z.SetValue(CryptoHelpers.DecryptString(290), aa);
					z.Close();
				}
			}
			catch
			{
			}
			try
			{
				if (CryptoHelpers.GetAssemblyLocation(n.Assembly).ToString().Length > 0 && File.Exists(CryptoHelpers.GetAssemblyLocation(n.Assembly).ToString()))
				{
					// Writes beside the assembly only when its location resolves to an existing
					// file.
					SafeWriteString(Path.GetDirectoryName(CryptoHelpers.GetAssemblyLocation(n.Assembly).ToString()), q, e.EncryptLicense(LicenseKeyBlob, SecondaryKeyBlob));
				}
			}
			catch
			{
			}
			try
			{
				// Uses the same start letter as LoadFromDisk, so the folders written here are the
				// ones that search finds.
				int ab = Encoding.UTF8.GetBytes(q)[0];
				ab &= 255;
				if (ab > 26)
				{
					ab &= 15;
				}
				ab += 64;
				string ac = e.EncryptLicense(LicenseKeyBlob, SecondaryKeyBlob);
				SaveToDriveFolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal), q, ac, ab);
				DriveInfo[] ad = DriveInfo.GetDrives();
				foreach (DriveInfo ae in ad)
				{
					try
					{
						if (ae.IsReady && ae.DriveFormat == CryptoHelpers.DecryptString(296) && ae.DriveType.ToString().ToUpper() == CryptoHelpers.DecryptString(308))
						{
							SaveToDriveFolder(ae.Name, q, ac, ab);
						}
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
			try
			{
				// FileMode.Create overwrites any earlier file. This path always uses
				// ConfigValue04, whereas LoadFromCommonData lets a caller path replace it.
				FileStream af = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + KeyNames.ConfigValue04 + q, FileMode.Create, FileAccess.ReadWrite);
				byte[] ag = Encoding.Unicode.GetBytes(e.EncryptLicense(LicenseKeyBlob, SecondaryKeyBlob));
				af.Write(ag, 0, ag.Length);
				af.Close();
			}
			catch
			{
			}
		}
		/// <summary>
		/// Uses the same letter cycle as SearchDriveForLicense, writing into the first matching
		/// directory. If that write throws, it moves on to the next letter.
		/// </summary>
		private static void SaveToDriveFolder(string e, string n, string o, int p)
		{
			try
			{
				byte q = (byte)p;
				for (int r = 0; r < 26; r++)
				{
					q++;
					if (q > 90)
					{
						q = 65;
					}
					string[] s = Directory.GetDirectories(e, Encoding.ASCII.GetString(new byte[]
					{
						q
					}) + CryptoHelpers.DecryptString(322));
					if (s != null && s.Length > 0)
					{
						try
						{
							SafeWriteString(s[0], n, o);
							break;
						}
						catch
						{
						}
					}
				}
			}
			catch
			{
			}
		}
	}
}
