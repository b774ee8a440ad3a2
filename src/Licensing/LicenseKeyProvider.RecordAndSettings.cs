/*
 * Holds license data and the settings around it: a license record whose fields are written as
 * key/value text, encrypted with a symmetric cipher in CBC mode and Base64-encoded, plus the
 * reverse path that decodes, decrypts and parses that text back into the fields. The key strings
 * come from KeyNames, whose static constructor fills them in before any member of KeyNames is
 * first read, so LicenseRecord's encode and decode methods always see assigned keys. LicenseSource
 * carries configurable defaults and checks a length-prefixed blob by handing its two parts to the
 * outer provider's signature check.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections;
using System.Xml.Serialization;
using System.Management;
namespace Licensing
{
    internal partial class LicenseKeyProvider:LicenseProvider
    {
        internal partial class KeyNames
        {
            /// <summary>
            /// Every field here is assigned exactly once, in the static constructor below; none of
            /// the text is written in source, it is produced at runtime by DecryptString.
            /// </summary>
            internal static string PrimaryRegistryPath;
            internal static string ConfigValue02;
            internal static string ConfigValue03;
            internal static string ConfigValue04;
            internal static string ConfigValue05;
            internal static string ConfigValue06;
            internal static string ConfigValue07;
            internal static string ConfigValue08;
            internal static string ConfigValue09;
            internal static string ConfigValue10;
            internal static string ConfigValue11;
            internal static string ConfigValue12;
            internal static string ConfigValue13;
            internal static string ProductName;
            internal static string ConfigValue15;
            internal static string ConfigValue16;
            internal static string ConfigValue17;
            internal static string ConfigValue18;
            internal static string ConfigValue19;
            internal static string ConfigValue20;
            internal static string ConfigValue21;
            internal static string ConfigValue22;
            internal static string ConfigValue23;
            internal static string ConfigValue24;
            internal static string ConfigValue25;
            internal static string ConfigValue26;
            /// <summary>
            /// MajorVersionKey through CompanyKey are the labels that EncryptLicense writes and
            /// DecryptLicense matches on, so changing the value of any of them makes records
            /// written earlier unreadable for that field.
            /// </summary>
            internal static string MajorVersionKey;
            internal static string MinorVersionKey;
            internal static string LicenseCountKey;
            internal static string TrialDaysKey;
            internal static string SerialNumberKey;
            internal static string IssueDateKey;
            internal static string ExpiryDateKey;
            internal static string OwnerKey;
            internal static string LastCheckDateKey;
            internal static string IsActivatedKey;
            internal static string EmailKey;
            internal static string CompanyKey;
            internal static string ConfigValue35;
            internal static string ConfigValue36;

            /// <summary>
            /// C# runs this before the first access to any KeyNames field, including the ProductKey
            /// initializer in LicenseSource, so the order of calls elsewhere does not matter.
            /// </summary>
            static KeyNames()
            {
                PrimaryRegistryPath = ProtectionRuntime.CryptoHelpers.DecryptString(3070);
                ConfigValue02 = ProtectionRuntime.CryptoHelpers.DecryptString(3116);
                ConfigValue03 = ProtectionRuntime.CryptoHelpers.DecryptString(3132);
                ConfigValue04 = ProtectionRuntime.CryptoHelpers.DecryptString(3182);
                ConfigValue05 = ProtectionRuntime.CryptoHelpers.DecryptString(3222);
                ConfigValue06 = ProtectionRuntime.CryptoHelpers.DecryptString(3260);
                ConfigValue07 = ProtectionRuntime.CryptoHelpers.DecryptString(3292);
                ConfigValue08 = ProtectionRuntime.CryptoHelpers.DecryptString(3330);
                ConfigValue09 = ProtectionRuntime.CryptoHelpers.DecryptString(3372);
                ConfigValue10 = ProtectionRuntime.CryptoHelpers.DecryptString(3414);
                ConfigValue11 = ProtectionRuntime.CryptoHelpers.DecryptString(3452);
                ConfigValue12 = ProtectionRuntime.CryptoHelpers.DecryptString(3490);
                ConfigValue13 = ProtectionRuntime.CryptoHelpers.DecryptString(3536);
                ProductName = ProtectionRuntime.CryptoHelpers.DecryptString(3570);
                ConfigValue15 = ProtectionRuntime.CryptoHelpers.DecryptString(3632);
                ConfigValue16 = ProtectionRuntime.CryptoHelpers.DecryptString(3664);
                ConfigValue17 = ProtectionRuntime.CryptoHelpers.DecryptString(3690);
                ConfigValue18 = ProtectionRuntime.CryptoHelpers.DecryptString(3720);
                ConfigValue19 = ProtectionRuntime.CryptoHelpers.DecryptString(3744);
                ConfigValue20 = ProtectionRuntime.CryptoHelpers.DecryptString(3782);
                ConfigValue21 = ProtectionRuntime.CryptoHelpers.DecryptString(3814);
                ConfigValue22 = ProtectionRuntime.CryptoHelpers.DecryptString(3856);
                ConfigValue23 = ProtectionRuntime.CryptoHelpers.DecryptString(3892);
                ConfigValue24 = ProtectionRuntime.CryptoHelpers.DecryptString(3930);
                ConfigValue25 = ProtectionRuntime.CryptoHelpers.DecryptString(3964);
                ConfigValue26 = ProtectionRuntime.CryptoHelpers.DecryptString(4000);
                MajorVersionKey = ProtectionRuntime.CryptoHelpers.DecryptString(4028);
                MinorVersionKey = ProtectionRuntime.CryptoHelpers.DecryptString(4034);
                LicenseCountKey = ProtectionRuntime.CryptoHelpers.DecryptString(4040);
                TrialDaysKey = ProtectionRuntime.CryptoHelpers.DecryptString(4046);
                SerialNumberKey = ProtectionRuntime.CryptoHelpers.DecryptString(4052);
                IssueDateKey = ProtectionRuntime.CryptoHelpers.DecryptString(4058);
                ExpiryDateKey = ProtectionRuntime.CryptoHelpers.DecryptString(4064);
                OwnerKey = ProtectionRuntime.CryptoHelpers.DecryptString(4070);
                LastCheckDateKey = ProtectionRuntime.CryptoHelpers.DecryptString(4076);
                IsActivatedKey = ProtectionRuntime.CryptoHelpers.DecryptString(4082);
                EmailKey = ProtectionRuntime.CryptoHelpers.DecryptString(4088);
                CompanyKey = ProtectionRuntime.CryptoHelpers.DecryptString(4094);
                ConfigValue35 = ProtectionRuntime.CryptoHelpers.DecryptString(4100);
                ConfigValue36 = ProtectionRuntime.CryptoHelpers.DecryptString(4108);
            }
        }

        /// <summary>
        /// A plain data holder for one license, with a self-contained text encoding; fields missing
        /// from decrypted text keep the defaults set here.
        /// </summary>
        internal class LicenseRecord
        {
            internal int MajorVersion;
            internal int MinorVersion;
            internal ulong SerialNumber;
            internal int TrialDays;
            /// <summary>
            /// Both dates default to today at midnight, with no time-of-day part, matching the
            /// day-only precision that ParseDate can read back.
            /// </summary>
            internal DateTime IssueDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            internal DateTime ExpiryDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            /// <summary>
            /// A far-past default, so a record that was never given a check date compares as older
            /// than any real date.
            /// </summary>
            internal DateTime LastCheckDate = new DateTime(1700, 1, 1);
            internal int LicenseCount = 1;
            internal string Owner = "";
            internal bool IsActivated = true;
            internal string Email = "";
            internal string Company = "";
            /// <summary>
            /// Scratch space shared by AppendKey, AppendValue and EncryptLicense; after
            /// EncryptLicense returns it holds the Base64 result, and concurrent EncryptLicense
            /// calls on one instance would interleave their output here.
            /// </summary>
            string serializeBuffer = "";

            /// <summary>
            /// Takes Base64 ciphertext, a key and an IV, which must match those used by
            /// EncryptLicense. Errors from Base64 decoding or decryption happen before the try and
            /// propagate to the caller; only errors while parsing fields produce false.
            /// </summary>
            internal bool DecryptLicense(string e, byte[] n, byte[] o)
            {
                byte[] p = Convert.FromBase64String(e);
                SymmetricAlgorithm q = ProtectionRuntime.CryptoHelpers.CreateSymmetricAlgorithm();
                q.Mode = CipherMode.CBC;
                ICryptoTransform r = q.CreateDecryptor(n, o);
                MemoryStream s = new MemoryStream();
                CryptoStream t = new CryptoStream(s, r, CryptoStreamMode.Write);

                t.Write(p, 0, p.Length);
                // Processes the last cipher block and strips the padding; without it the tail of
                // the plaintext would never reach the memory stream.
                t.FlushFinalBlock();
                byte[] u = s.ToArray();

                s.Close();
                t.Close();

                // UTF-16 little-endian, the same encoding EncryptLicense uses for GetBytes, so the
                // decoded text is the serialized buffer unchanged.
                e = Encoding.Unicode.GetString(u, 0, u.Length);
                string[] v;
                int w;

                try
                {
                    // The text is read as alternating key and value tokens, so a value containing
                    // '|' shifts every later pair and breaks the reading of that field and all
                    // after it.
                    v = e.Split('|');
                    // Runs once per complete pair: "A|1|B|2|C" splits into 5 tokens, 5 / 2 = 2
                    // pairs, and the trailing "C" is ignored. Unknown keys are skipped, a key that
                    // occurs twice keeps its later value, and a key that is absent leaves its
                    // field untouched.
                    for (w = 0; w < v.Length / 2; w++)
                    {
                        // We have to use "==" instead of "switch".
                        if (v[w * 2] == KeyNames.MajorVersionKey)
                            this.MajorVersion = this.ParseInt(v[w * 2 + 1]);

                        else if (v[w * 2] == KeyNames.MinorVersionKey)
                            this.MinorVersion = this.ParseInt(v[w * 2 + 1]);

                        else if (v[w * 2] == KeyNames.LicenseCountKey)
                            this.LicenseCount = this.ParseInt(v[w * 2 + 1]);

                        else if (v[w * 2] == KeyNames.TrialDaysKey)
                            this.TrialDays = this.ParseInt(v[w * 2 + 1]);

                        else if (v[w * 2] == KeyNames.SerialNumberKey)
                            this.SerialNumber = this.ParseULong(v[w * 2 + 1]);

                        else if (v[w * 2] == KeyNames.IssueDateKey)
                            this.IssueDate = this.ParseDate(v[w * 2 + 1]);

                        else if (v[w * 2] == KeyNames.ExpiryDateKey)
                            this.ExpiryDate = this.ParseDate(v[w * 2 + 1]);

                        else if (v[w * 2] == KeyNames.LastCheckDateKey)
                            this.LastCheckDate = this.ParseDate(v[w * 2 + 1]);

                        else if (v[w * 2] == KeyNames.IsActivatedKey)
                            this.IsActivated = this.ParseFlag(v[w * 2 + 1]);

                        else if (v[w * 2] == KeyNames.OwnerKey)
                            this.Owner = v[w * 2 + 1];

                        else if (v[w * 2] == KeyNames.EmailKey)
                            this.Email = v[w * 2 + 1];

                        else if (v[w * 2] == KeyNames.CompanyKey)
                            this.Company = v[w * 2 + 1];
                    }
                }
                catch
                {
                    // A bad number or date makes the whole call report failure, but fields
                    // assigned by earlier pairs keep their new values, so the record may be partly
                    // updated.
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Returns true only for an exact, case-sensitive match with the same string
            /// AppendValue writes for true; any other text, including null, gives false.
            /// </summary>
            internal bool ParseFlag(string e)
            {
                if (e == ProtectionRuntime.CryptoHelpers.DecryptString(290))
                    return true;
                else
                    return false;
            }

            /// <summary>
            /// Convert.ToInt32 returns 0 for null, throws FormatException for non-numeric text and
            /// OverflowException outside the int range; DecryptLicense's catch turns any of these
            /// into false.
            /// </summary>
            internal int ParseInt(string e)
            {
                return Convert.ToInt32(e);
            }

            /// <summary>
            /// Same rules as ParseInt for the ulong range, so a leading minus sign on a non-zero
            /// value throws OverflowException.
            /// </summary>
            internal ulong ParseULong(string e)
            {
                return Convert.ToUInt64(e);
            }

            /// <summary>
            /// Reads fixed widths from the start of the text: four year digits, two month digits,
            /// two day digits. For example "12340506" gives year 1234, month 5, day 6 at midnight.
            /// Characters after the eighth are ignored, text shorter than eight throws
            /// ArgumentOutOfRangeException, and an impossible month or day throws from the DateTime
            /// constructor.
            /// </summary>
            internal DateTime ParseDate(string e)
            {
                string n, o, p;

                n = e.Substring(0, 4);
                o = e.Substring(4, 2);
                p = e.Substring(6, 2);

                return new DateTime(Convert.ToInt32(n), Convert.ToInt32(o), Convert.ToInt32(p));
            }

            /// <summary>
            /// Writes the twelve fields in a fixed order, each as a key followed by its value, then
            /// encrypts the UTF-16 bytes with the given key and IV and returns Base64.
            /// DecryptLicense does not depend on this order, because it matches each pair by key.
            /// </summary>
            internal string EncryptLicense(byte[] e, byte[] n)
            {
                // The reset is required: AppendKey adds a separator only when the buffer is
                // non-empty, and a previous call leaves its Base64 output here, which would
                // otherwise be encrypted along with the new fields.
                serializeBuffer = "";

                this.AppendKey(KeyNames.MajorVersionKey);
                this.AppendValue(this.MajorVersion);

                this.AppendKey(KeyNames.MinorVersionKey);
                this.AppendValue(this.MinorVersion);

                this.AppendKey(KeyNames.LicenseCountKey);
                this.AppendValue(this.LicenseCount);

                this.AppendKey(KeyNames.TrialDaysKey);
                this.AppendValue(this.TrialDays);

                this.AppendKey(KeyNames.SerialNumberKey);
                this.AppendValue(this.SerialNumber);

                this.AppendKey(KeyNames.IssueDateKey);
                this.AppendValue(this.IssueDate);

                this.AppendKey(KeyNames.ExpiryDateKey);
                this.AppendValue(this.ExpiryDate);

                this.AppendKey(KeyNames.LastCheckDateKey);
                this.AppendValue(this.LastCheckDate);

                this.AppendKey(KeyNames.IsActivatedKey);
                this.AppendValue(this.IsActivated);

                this.AppendKey(KeyNames.OwnerKey);
                this.AppendValue(this.Owner);

                this.AppendKey(KeyNames.EmailKey);
                this.AppendValue(this.Email);

                this.AppendKey(KeyNames.CompanyKey);
                this.AppendValue(this.Company);

                byte[] o = Encoding.Unicode.GetBytes(serializeBuffer);

                // Both directions obtain the algorithm from the same factory and set CBC
                // explicitly, so a change to the mode or the factory has to be made on both sides.
                SymmetricAlgorithm p = ProtectionRuntime.CryptoHelpers.CreateSymmetricAlgorithm();
                p.Mode = CipherMode.CBC;
                ICryptoTransform q = p.CreateEncryptor(e, n);
                MemoryStream r = new MemoryStream();
                CryptoStream s = new CryptoStream(r, q, CryptoStreamMode.Write);

                s.Write(o, 0, o.Length);
                s.FlushFinalBlock();
                byte[] t = r.ToArray();

                r.Close();
                s.Close();

                // The result is also left in serializeBuffer, which is why the next call must
                // clear it first.
                serializeBuffer = Convert.ToBase64String(t);
                return serializeBuffer;
            }

            /// <summary>
            /// A separator goes before every key except the first, so the serialized text never
            /// begins with a separator.
            /// </summary>
            internal void AppendKey(string e)
            {
                if (serializeBuffer.Length > 0)
                    serializeBuffer += ProtectionRuntime.CryptoHelpers.DecryptString(4114);

                serializeBuffer += e;
            }

            /// <summary>
            /// Always prepends a separator, so each field becomes key, separator, value. It
            /// dispatches on the boxed runtime type; any type other than int, DateTime, ulong,
            /// string or bool, such as long, throws.
            /// </summary>
            internal void AppendValue(object e)
            {
                serializeBuffer += ProtectionRuntime.CryptoHelpers.DecryptString(4114);

                // Each test matches the exact boxed type, so values must be passed as these types;
                // for example, a short is not seen as an int. The DateTime branch must produce
                // exactly four, two and two characters, because ParseDate reads those fixed
                // widths. The string branch writes text as is, so Owner, Email and Company must
                // not contain '|', the character DecryptLicense splits on.
                if (e is int)
                    serializeBuffer += ((int)e).ToString();

                else if (e is DateTime)
                    serializeBuffer += ((DateTime)e).Year.ToString(ProtectionRuntime.CryptoHelpers.DecryptString(4120))
                                  + ((DateTime)e).Month.ToString(ProtectionRuntime.CryptoHelpers.DecryptString(4128))
                                  + ((DateTime)e).Day.ToString(ProtectionRuntime.CryptoHelpers.DecryptString(4128));

                else if (e is ulong)
                    serializeBuffer += ((ulong)e).ToString();

                else if (e is string)
                    serializeBuffer += (e).ToString();

                else if (e is bool)
                {
                    // True writes the string that ParseFlag tests for; false writes a different
                    // string, which ParseFlag reads as false like any other non-matching text.
                    if ((bool)e == true)
                        serializeBuffer += ProtectionRuntime.CryptoHelpers.DecryptString(290);
                    else
                        serializeBuffer += ProtectionRuntime.CryptoHelpers.DecryptString(4136);
                }

                else
                    throw new Exception(ProtectionRuntime.CryptoHelpers.DecryptString(4142));
            }
        }

        internal partial class LicenseSource
        {
            /// <summary>
            /// Holds settings with their starting values; none of these fields are read by the
            /// methods shown in this class.
            /// </summary>
            internal string LicenseText = "";
            internal ArrayList Entries = new ArrayList();
            internal bool FeatureFlag25 = true;
            internal bool FeatureFlag26 = true;
            internal string LicenseHolder = "";
            internal string LicenseNote = "";
            internal bool FeatureFlag29 = true;
            internal bool FeatureFlag30 = true;
            internal string ServerUrl = "";
            internal bool FeatureFlag32 = true;
            internal string BaseAddress = ProtectionRuntime.CryptoHelpers.DecryptString(4178);
            internal int GracePeriodDays = 28;
            /// <summary>
            /// Reading KeyNames.ProductName here runs the KeyNames static constructor if it has not
            /// run yet.
            /// </summary>
            internal string ProductKey = KeyNames.ProductName;
            internal int WarningDays = 5;
            internal int MaxDevices = 31;
            /// <summary>
            /// Unlike the LicenseRecord dates, this keeps the time of day: one day after the
            /// instance is created.
            /// </summary>
            internal DateTime NextCheckDate = DateTime.Now.AddDays(1);
            internal int OfflineDays = 20;
            internal int ConnectTimeout = 10;
            internal int RequestTimeout = 60;
            internal int ConfigRevision = 1;
            internal bool FeatureFlag41 = true;
            internal bool FeatureFlag42 = true;
            internal bool FeatureFlag43 = true;
            internal bool FeatureFlag44 = true;
            internal bool FeatureFlag45 = true;
            internal bool FeatureFlag46 = true;
            internal bool FeatureFlag47 = true;
            internal bool FeatureFlag48 = true;
            internal bool FeatureFlag49 = true;
            internal bool FeatureFlag50 = true;
            internal bool FeatureFlag51 = true;
            internal bool FeatureFlag52 = true;
            internal bool FeatureFlag53 = true;
            internal bool FeatureFlag54 = true;
            internal bool FeatureFlag55 = true;
            internal string MessageText01 = ProtectionRuntime.CryptoHelpers.DecryptString(4196);
            internal string MessageText02 = ProtectionRuntime.CryptoHelpers.DecryptString(4508);
            internal string MessageText03 = ProtectionRuntime.CryptoHelpers.DecryptString(4730);
            internal string MessageText04 = ProtectionRuntime.CryptoHelpers.DecryptString(5158);
            internal string MessageText05 = ProtectionRuntime.CryptoHelpers.DecryptString(5428);
            internal string MessageText06 = ProtectionRuntime.CryptoHelpers.DecryptString(5602);
            internal string MessageText07 = ProtectionRuntime.CryptoHelpers.DecryptString(5936);
            internal string MessageText08 = ProtectionRuntime.CryptoHelpers.DecryptString(5990);
            internal string MessageText09 = ProtectionRuntime.CryptoHelpers.DecryptString(6152);
            internal string MessageText10 = ProtectionRuntime.CryptoHelpers.DecryptString(6344);
            internal string MessageText11 = ProtectionRuntime.CryptoHelpers.DecryptString(6530);
            internal bool FeatureFlag56 = true;
            internal int PasswordLength = 90;
            internal string ActivationNote = "";
            internal string SupportUrl = ProtectionRuntime.CryptoHelpers.DecryptString(6640);
            /// <summary>
            /// How many key segments may differ from the machine's fingerprint.
            /// </summary>
            internal int AllowedMismatches;
            internal bool FeatureFlag01;
            internal bool FeatureFlag02;
            internal bool FeatureFlag03;
            internal bool FeatureFlag04;
            internal bool FeatureFlag05;
            internal bool FeatureFlag06;
            internal bool FeatureFlag07;
            internal bool FeatureFlag08;
            internal bool FeatureFlag09;
            internal bool FeatureFlag10;
            internal bool FeatureFlag11;
            internal bool FeatureFlag12;
            internal bool FeatureFlag13;
            internal int SettingsVersion;
            internal bool FeatureFlag15;
            internal bool FeatureFlag16;
            internal bool FeatureFlag17;
            internal bool FeatureFlag18;
            internal bool FeatureFlag19;
            internal bool FeatureFlag20;
            internal bool FeatureFlag21;
            internal bool FeatureFlag22;
            internal bool FeatureFlag23;
            /// <summary>
            /// Static, so one value is shared by all LicenseSource instances; it starts as null.
            /// </summary>
            internal static KeyPackage cachedKeyPackage = null;
            internal System.Collections.Hashtable Cache = new System.Collections.Hashtable();
            /// <summary>
            /// Expects a blob made of a 4-byte little-endian Int32 length L, then L bytes p, then
            /// all remaining bytes q. These are passed to the provider's check in the order q, p.
            /// For a 30-byte blob with L = 10, p is 10 bytes and q is 30 - 4 - 10 = 16 bytes. Any
            /// exception, such as a null array, a truncated blob or a negative length, yields false
            /// instead of propagating.
            /// </summary>
            internal bool VerifySignature(byte[] e)
            {
                MemoryStream n;
                BinaryReader o;
                byte[] p;
                byte[] q;

                try
                {
                    n = new MemoryStream(e);
                    o = new BinaryReader(n);
                    n.Position = 0;

                    p = o.ReadBytes(o.ReadInt32());
                    // The 4 covers the Int32 length prefix; p.Length is used rather than the
                    // prefix value, so a short blob where ReadBytes returned fewer than L bytes
                    // still gives a non-negative remainder.
                    q = o.ReadBytes((int)n.Length - 4 - p.Length);

                    o.Close();

                    if (LicenseKeyProvider.VerifySignature(LicenseKeyProvider.CreateVerifier(ProtectionRuntime.CryptoHelpers.DecryptString(654), 2048), q, p))
                        return true;
                    else
                        return false;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Reads a block whose length is the single byte at index e, so blocks hold 0 to 255
            /// bytes. It copies the block and advances the caller's cursor past it, allowing
            /// consecutive reads. For example, with e = 3 and n[3] = 5 it copies n[4] through n[8]
            /// and sets e to 9. Array.Copy throws if fewer bytes remain than the prefix states.
            /// </summary>
            private static byte[] ReadPrefixedBytes(ref int e, byte[] n)
            {
                byte[] o = new byte[(int)n[e]];
                Array.Copy(n, e + 1, o, 0, o.Length);
                e = e + 1 + o.Length;

                return o;
            }
        }
    }
}
