/*
 * Implements the license-activation side of LicenseKeyProvider, together with a seeded
 * xorshift-style random generator. The generator methods all read and advance the shared
 * rngStateA–D fields, and NextBit also caches a word in rngStateE, so each draw changes what later
 * draws return; SeedState restarts the sequence. TryDecryptLicenseOffline and TryActivateOnline
 * each send a request holding a fresh 8-byte nonce and a machine identifier. They accept a reply
 * only if it passes a check, starts with 0 and echoes the nonce, then start a timed heartbeat or
 * keep-alive session; on failure they set the LicenseState and, unless suppressed, run
 * ApplyWarningNotice or ApplyFailureNotice. RefreshLicenseState loads or rebuilds cached machine
 * identifiers, saves them back, and starts a refresh timer once.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

using System.Runtime.InteropServices;
using System.Threading;
using System.Security.Principal;

using System.Diagnostics;
using System.ComponentModel.Design;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

using System.Management;
using System.Timers;

using LicenseResults;
using Timer = System.Threading.Timer;

namespace Licensing
{
	partial class LicenseKeyProvider : LicenseProvider
    {
		internal static string EncryptToHex(string str)
        {
            // Null and empty input both give an empty string without calling Encrypt.
            if (str == null || str.Length == 0)
                return string.Empty;

            // Encoding.Default follows the system's default encoding, so the same text can give
            // different bytes, and so different hex, on machines configured differently.
            byte[] bytes = Encoding.Default.GetBytes(str);
            byte[] encrypted = ProtectionRuntime.CryptoHelpers.Encrypt(bytes);
            // BitConverter.ToString writes two uppercase hex digits per byte. Every occurrence of
            // the string from DecryptString(60) is then removed.
            return BitConverter.ToString(encrypted).Replace(
				ProtectionRuntime.CryptoHelpers.DecryptString(60),
				"");
        }

        /// <summary>
        /// Resolves the folder of the executing assembly in three tries: the ITypeResolutionService
        /// a design-time LicenseContext may offer, then the assembly's CodeBase, then its manifest
        /// module path.
        /// </summary>
        internal static string GetLicenseDirectory(LicenseContext context)
        {
            string directory = null;

            if (context != null)
            {
                ITypeResolutionService typeResService = (ITypeResolutionService)
                    context.GetService(
                        typeof(ITypeResolutionService));
                // A null context, or one without the service, leaves directory null and falls
                // through to the CodeBase path below.
                if (typeResService != null)
                {
                    directory = Path.GetDirectoryName(
                        typeResService.GetPathOfAssembly(
                            Assembly.GetExecutingAssembly().GetName()));
                }
            }

            if (directory != null)
            {
                return directory;
            }

            string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                // When CodeBase begins with the string from DecryptString(66), Replace strips it
                // (every occurrence, not only the leading one) so Path.GetDirectoryName can read
                // the rest as a path; any other CodeBase form is set aside for the manifest
                // module's full path.
                if (codeBase.StartsWith(ProtectionRuntime.CryptoHelpers.DecryptString(66)))
                {
                    codeBase = codeBase.Replace(ProtectionRuntime.CryptoHelpers.DecryptString(66),
						"");
                }
                else
                {
                    codeBase =
						Assembly.GetExecutingAssembly().ManifestModule.FullyQualifiedName;
                }

            return Path.GetDirectoryName(codeBase);
        }

        /// <summary>
        /// rngStateA takes the seed's bits as an unsigned value, so a seed of -1 becomes
        /// 4,294,967,295, and B–D take the fixed initial values; reseeding with the same seed
        /// replays the same sequence while those values stay the same.
        /// </summary>
        internal void SeedState(int seed)
        {
            rngStateA = (uint)seed;
            rngStateB = InitialStateB;
            rngStateC = InitialStateC;
            rngStateD = InitialStateD;
        }

        internal int NextInt()
        {
            // Xorshift step used by every draw: t mixes the oldest word, A–C each move down one
            // place, and the new word v, built from the old D and t, becomes the new D.
            uint t = rngStateA ^ (rngStateA << 11);
            rngStateA = rngStateB;
            rngStateB = rngStateC;
            rngStateC = rngStateD;

            uint v = rngStateD;
            v = (v ^ (v >> 19)) ^ (t ^ (t >> 8));
            rngStateD = v;

            // Masking keeps the low 31 bits, giving 0..int.MaxValue; int.MaxValue itself is
            // redrawn through the recursive call, which consumes another step, so results run
            // 0..2,147,483,646.
            uint ret = (uint)(v & (int.MaxValue));
            if (ret == (int.MaxValue))
            {
                return NextInt();
            }

            return (int)ret;
        }

        internal int NextIntScaled(int max)
        {
            // max is checked before the state advances, so a negative max throws without consuming
            // a draw.
            if (max < 0)
            {
                throw new Exception(
					ProtectionRuntime.CryptoHelpers.DecryptString(86) + max.ToString() +
					ProtectionRuntime.CryptoHelpers.DecryptString(112));
            }

            uint t = rngStateA ^ (rngStateA << 11);
            rngStateA = rngStateB;
            rngStateB = rngStateC;
            rngStateC = rngStateD;

            uint v = rngStateD;
            v = (v ^ (v >> 19)) ^ (t ^ (t >> 8));
            rngStateD = v;

            int masked = (int.MaxValue) & ((int)v);
            // The result is RandomScale times the 31-bit draw times max, truncated toward zero by
            // the int cast; its exact range follows from RandomScale.
            return (int)((RandomScale * masked) * max);
        }

        internal int NextIntInRange(int min, int max)
        {
            // Any raw value outside [min, max] is replaced by max, so callers always get a value
            // inside the range.
            int value = NextRawInRange(min, max);
            if (value < min ||
                value > max)
            {
                return max;
            }

            return value;
        }

        private int NextRawInRange(int min, int max)
        {
            // min greater than max throws here, before t is computed, so the failed call leaves
            // the state unchanged.
            if (min > max)
            {
                throw new Exception(
					ProtectionRuntime.CryptoHelpers.DecryptString(164));
            }

            // t and the shift of A–C happen before the branch, so each branch only has to finish
            // the same step by writing the new D.
            uint t = rngStateA ^ (rngStateA << 11);
            rngStateA = rngStateB;
            rngStateB = rngStateC;
            rngStateC = rngStateD;

            int range = max - min;
            // max - min overflows int when the span exceeds int.MaxValue. For example, min =
            // -2,000,000,000 and max = 2,000,000,000 give 4,000,000,000, which wraps negative.
            // That case uses the long difference and the full unsigned word with RandomScaleAlt,
            // and adds min as a long, since the scaled draw itself can exceed int.MaxValue.
            if (range < 0)
            {
                uint v = rngStateD;
                v = (v ^ (v >> 19)) ^ (t ^ (t >> 8));
                rngStateD = v;
                return (int)(min + (long)((RandomScaleAlt * v) *
                    (((long)max) - ((long)min))));
            }
            else
            {
                uint v = rngStateD;
                v = (v ^ (v >> 19)) ^ (t ^ (t >> 8));
                rngStateD = v;
                // The 31-bit draw is scaled by RandomScale and the non-negative range, then added
                // to min.
                int masked = (int.MaxValue) & ((int)v);
                return min + (int)((RandomScale * masked) *
                    range);
            }
        }

        internal double NextDouble()
        {
            uint t = rngStateA ^ (rngStateA << 11);
            rngStateA = rngStateB;
            rngStateB = rngStateC;
            rngStateC = rngStateD;

            uint v = rngStateD;
            v = (v ^ (v >> 19)) ^ (t ^ (t >> 8));
            rngStateD = v;

            // The same 31-bit draw as NextPositiveInt, scaled by RandomScale.
            int masked = (int.MaxValue) & ((int)v);
            return (RandomScale * masked);
        }

        internal void NextBytes(byte[] buffer)
        {
            // Works on local copies of the four state words and writes them back at the end, so
            // the stored state moves one step per four bytes produced, rounded up.
            uint x = rngStateA;
            uint y = rngStateB;
            uint z = rngStateC;
            uint w = rngStateD;
            int i = 0;
            uint t;

            // The loop runs while at least four bytes remain, each step filling four bytes lowest
            // byte first. For a 10-byte buffer n is 7: steps fill bytes 0–3 and 4–7, i stops at 8,
            // and the tail below fills bytes 8–9 from a third step. An empty buffer gives n = -3,
            // so no step runs.
            int n = buffer.Length - 3;
            while (i < n)
            {
                t = x ^ (x << 11);
                x = y;
                y = z;
                z = w;

                w = (w ^ (w >> 19)) ^ (t ^ (t >> 8));

                buffer[i++] = ((byte)w);
                buffer[i++] = ((byte)(w >> 8));
                buffer[i++] = ((byte)(w >> 16));
                buffer[i++] = ((byte)(w >> 24));
            }

            // A tail of one to three bytes takes one more step and uses only as many of its low
            // bytes as remain; the rest of that word is dropped.
            if (i < buffer.Length)
            {
                t = x ^ (x << 11);
                x = y;
                y = z;
                z = w;

                w = (w ^ (w >> 19)) ^ (t ^ (t >> 8));

                buffer[i++] = ((byte)w);
                if (i < buffer.Length)
                {
                    buffer[i++] = ((byte)(w >> 8));
                    if (i < buffer.Length)
                    {
                        buffer[i++] = ((byte)(w >> 16));
                        if (i < buffer.Length)
                        {
                            buffer[i] = ((byte)(w >> 24));
                        }
                    }
                }
            }

            rngStateA = x;
            rngStateB = y;
            rngStateC = z;
            rngStateD = w;
        }

        /// <summary>
        /// Returns the whole 32-bit word, so unlike NextInt any value 0..4,294,967,295 can come
        /// back.
        /// </summary>
        internal uint NextUInt()
        {
            uint t = rngStateA ^ (rngStateA << 11);
            rngStateA = rngStateB;
            rngStateB = rngStateC;
            rngStateC = rngStateD;

            uint v = rngStateD;
            uint ret = (v = (v ^ (v >> 19)) ^ (t ^ (t >> 8)));
            rngStateD = v;

            return ret;
        }

        /// <summary>
        /// Same step and mask as NextInt but with no retry, so int.MaxValue can be returned.
        /// </summary>
        internal int NextPositiveInt()
        {
            uint t = rngStateA ^ (rngStateA << 11);
            rngStateA = rngStateB;
            rngStateB = rngStateC;
            rngStateC = rngStateD;

            uint v = rngStateD;
            v = (v ^ (v >> 19)) ^ (t ^ (t >> 8));
            rngStateD = v;

            return ((int.MaxValue) & ((int)v));
        }

        internal bool NextBit()
        {
            // A mask of 1 means the cached word in rngStateE is used up: a new word goes into both
            // rngStateE and D, the mask restarts at BitFlag31, and that bit is tested.
            if (bitMask == 1)
            {
                uint t = rngStateA ^ (rngStateA << 11);
                rngStateA = rngStateB;
                rngStateB = rngStateC;
                rngStateC = rngStateD;

                uint w = rngStateD;
                rngStateE = w = (w ^ (w >> 19)) ^ (t ^ (t >> 8));
                rngStateD = w;

                bitMask = BitFlag31;
                return ((rngStateE & bitMask) == 0);
            }

            // Otherwise the mask moves one bit right before testing, so successive calls walk down
            // the cached word until the mask reaches 1 and the next call draws again. Each call
            // returns true when the tested bit is 0.
            return ((rngStateE & (bitMask >>= 1)) == 0);
        }

        /// <summary>
        /// Elapsed handler that compares now with the time of its last run in file-time units of
        /// 100 nanoseconds, where 10,000,000 units is one second. A gap under one second either
        /// way, as Math.Abs makes it, passes the current process to TerminateProcess with code 1;
        /// lastCheckTime is then set to now.
        /// </summary>
        private static void OnBeaconElapsed(object source, ElapsedEventArgs e)
        {
            if (Math.Abs(DateTime.Now.ToFileTimeUtc() - lastCheckTime.ToFileTimeUtc()) < 10000000)
            {
                TerminateProcess(GetCurrentProcess(), 1);
            }

            lastCheckTime = DateTime.Now;
        }

        /// <summary>
        /// Compares count bytes of source starting at sourceStart with pattern starting at
        /// patternStart. A range running past either array gives false instead of throwing. A
        /// count of 0 gives true.
        /// </summary>
        private static bool BytesMatchAt(byte[] source, byte[] pattern, int sourceStart, int patternStart, int count)
        {
            if (sourceStart + count > source.Length ||
                patternStart + count > pattern.Length)
            {
                return false;
            }

            for (int i = 0; i < count; i++)
                if (source[sourceStart + i] != pattern[patternStart + i])
                    return false;

            return true;
        }

        private static void ApplyFailureNotice(LicenseSource gch)
        {
            // With FeatureFlag53 set, MessageText09 is shown; when FeatureFlag44 is also set, a
            // restart timer may first be started (due after SelectedIndex milliseconds, then every
            // 30,000) and the main window disabled.
            if (gch.FeatureFlag53)
            {
                string message = gch.MessageText09;
                if (gch.FeatureFlag44)
                {
                    if (IsEnabled)
                    {
                        BeaconTimerHandler.RestartTimer =
                            new Timer(
                                new TimerCallback(new BeaconTimerHandler().Restart),
                                null,
                                SelectedIndex,
                                30000);
                    }

                    // A failure to disable the window is swallowed so the message is still shown.
                    try
                    {
                        EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                    }
                    catch { }
                }
                ShowMessage(message);
            }

            // Checked apart from FeatureFlag53: with FeatureFlag44 set, TerminateProcess runs
            // after any message, and also when no message was shown.
            if (gch.FeatureFlag44)
            {
                try
                {
                    TerminateProcess(GetCurrentProcess(), 1);
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs the same steps as ApplyFailureNotice, driven by FeatureFlag55 and MessageText11,
        /// with the same FeatureFlag44 handling.
        /// </summary>
        private static void ApplyWarningNotice(LicenseSource gch)
        {
            if (gch.FeatureFlag55)
            {
                string message = gch.MessageText11;
                if (gch.FeatureFlag44)
                {
                    if (IsEnabled)
                    {
                        BeaconTimerHandler.RestartTimer =
                            new Timer(
                                new TimerCallback(new BeaconTimerHandler().Restart),
                                null,
                                SelectedIndex,
                                30000);
                    }

                    try
                    {
                        EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                    }
                    catch { }
                }
                ShowMessage(message);
            }

            if (gch.FeatureFlag44)
            {
                try
                {
                    TerminateProcess(GetCurrentProcess(), 1);
                }
                catch { }
            }
        }

        /// <summary>
        /// dch is written only on failure paths, so a true return leaves it as the caller passed
        /// it. Any exception inside the body, parsing errors included, ends in the catch as
        /// ConnectionFailed.
        /// </summary>
        internal static bool TryDecryptLicenseOffline(byte[] aesKey, byte[] aesIV, byte[] encryptMessage,
            LicenseSource ch, LicenseSource gch, ref LicenseState dch, bool supressMessage)
        {
            try
            {
                // The eight random bytes serve both as the nonce the reply must echo and, read as
                // a UInt64, as the local message ID given to the heartbeat session.
                RandomNumberGenerator theRandom = RandomNumberGenerator.Create();
                byte[] sharedKey = new byte[8];
                theRandom.GetBytes(sharedKey);
                ulong localMessageID = BitConverter.ToUInt64(sharedKey, 0);
                // The identifier is UTF-16 text, two bytes per character; a non-empty
                // GetMachineKey result that differs from the DecryptString(230) value replaces it.
                byte[] clientIP = Encoding.Unicode.GetBytes(BuildFingerprint(true, true, true, true, true, true, true));
                string AuxClientIP = GetMachineKey();
                if (AuxClientIP != null && AuxClientIP.Length > 0 && AuxClientIP != ProtectionRuntime.CryptoHelpers.DecryptString(230))
                {
                    clientIP = Encoding.Unicode.GetBytes(AuxClientIP);
                }

                byte[] encryptMessageLength = BitConverter.GetBytes(encryptMessage.Length);
                // Request layout: byte 0 is 0, bytes 1–8 the nonce, byte 9 the identifier length,
                // bytes 10–13 the message length as a BitConverter Int32, then the identifier and
                // the message. A 20-byte identifier and a 32-byte message make 14 + 20 + 32 = 66
                // bytes.
                byte[] tmpBuffer = new byte[14 + clientIP.Length + encryptMessage.Length];

                tmpBuffer[0] = 0;
                Array.Copy(sharedKey, 0, tmpBuffer, 1, 8);
                // Convert.ToByte throws OverflowException above 255, so an identifier longer than
                // 127 characters ends in the catch as ConnectionFailed.
                tmpBuffer[9] = Convert.ToByte(clientIP.Length);
                Array.Copy(encryptMessageLength, 0, tmpBuffer, 10, 4);
                Array.Copy(clientIP, 0, tmpBuffer, 14, clientIP.Length);
                Array.Copy(encryptMessage, 0, tmpBuffer, 14 + clientIP.Length, encryptMessage.Length);

                LicenseKeyProvider.MessageSigner signer = new LicenseKeyProvider.MessageSigner(ch.LicenseHolder);
                byte[] wrapResult = signer.Exchange(tmpBuffer);
                // A non-empty reply starting with 1 is a refusal, mapped to Rejected with the
                // warning notice; this test comes first, so the next branch only sees null or
                // empty replies.
                if (wrapResult != null && wrapResult.Length > 0 && wrapResult[0] == 1)
                {
                    dch = LicenseState.Rejected;
                    if (!supressMessage)
                    {
                        ApplyWarningNotice(gch);
                    }
                    return false;
                }
                else if (wrapResult == null || wrapResult.Length == 0)
                {
                    dch = LicenseState.ConnectionFailed;
                    if (!supressMessage)
                    {
                        ApplyFailureNotice(gch);
                    }
                    return false;
                }

                byte[] decryptResult = new byte[0];
                SymmetricAlgorithm mAES = ProtectionRuntime.CryptoHelpers.CreateSymmetricAlgorithm();
                mAES.Mode = CipherMode.CBC;
                // The reply is decrypted in CBC mode with the caller's key and IV before any
                // check; an exception from FlushFinalBlock, such as one for a bad final block, is
                // caught below as ConnectionFailed.
                ICryptoTransform inputDecryptor = mAES.CreateDecryptor(aesKey, aesIV);

                MemoryStream mTransform = new MemoryStream();
                CryptoStream mDecStream = new CryptoStream(mTransform, inputDecryptor,
                    CryptoStreamMode.Write);
                mDecStream.Write(wrapResult, 0, wrapResult.Length);
                mDecStream.FlushFinalBlock();
                decryptResult = mTransform.ToArray();
                mTransform.Close();
                mDecStream.Close();

                // gch.VerifySignature must accept the decrypted bytes before they are parsed;
                // rejection maps to ConnectionFailed.
                if (gch.VerifySignature(decryptResult))
                {

                    MemoryStream mstEncryptMsgBySharedKey = new MemoryStream(decryptResult);
                    BinaryReader bodEncryptMsgBySharedKey = new BinaryReader(mstEncryptMsgBySharedKey);
                    mstEncryptMsgBySharedKey.Position = 0;
                    // The decrypted body is an Int32 length prefix, that many key bytes, then the
                    // client message filling the rest. For 70 bytes with a prefix of 32, the
                    // message is 70 - 4 - 32 = 34 bytes.
                    int iRead = (bodEncryptMsgBySharedKey.ReadInt32());
                    var clientAestKey = bodEncryptMsgBySharedKey.ReadBytes(iRead);
                    var clientMessage = bodEncryptMsgBySharedKey.ReadBytes((int)(mstEncryptMsgBySharedKey.Length - 4 - clientAestKey.Length));
                    bodEncryptMsgBySharedKey.Close();

                    // The message must start with 0; anything else, an empty message included,
                    // maps to Rejected with the warning notice.
                    if (clientMessage.Length > 0 && clientMessage[0] == 0)
                    {
                        // Bytes 1–8 of the message must equal the nonce sent in this call, tying
                        // the reply to this request; a mismatch maps to ConnectionFailed.
                        if (BytesMatchAt(sharedKey, clientMessage, 0, 1, 8))
                        {
                            // Bytes 9–24 hold the timer Guid, 25–28 the check interval and 29–32
                            // the idle time, so a message shorter than 33 bytes throws and is
                            // caught as ConnectionFailed.
                            byte[] bArrayGuid = new byte[16];
                            Array.Copy(clientMessage, 9, bArrayGuid, 0, 16);
                            Guid gClientTimer = new Guid(bArrayGuid);

                            int iCheckInterval = BitConverter.ToInt32(clientMessage, 25);
                            int iCheckConnIdleTime = BitConverter.ToInt32(clientMessage, 29);

                            // A single heartbeat session is kept in ActiveSession: any previous
                            // one is stopped before it is replaced.
                            if (HeartbeatSession.ActiveSession != null)
                            {
                                HeartbeatSession.ActiveSession.StopHeartbeat();
                            }

                            HeartbeatSession.ActiveSession =
                                new HeartbeatSession(
                                    localMessageID, clientIP, gClientTimer,
                                    iCheckInterval, ch.LicenseHolder, iCheckConnIdleTime, gch);

                            // The idle time is in seconds; a value of 30 sends the first heartbeat
                            // after 30,000 ms and then every 30,000 ms.
                            HeartbeatSession.ActiveSession.HeartbeatTimer =
                                new Timer(
                                    new TimerCallback(HeartbeatSession.ActiveSession.SendHeartbeat),
                                    null,
                                    iCheckConnIdleTime * 1000, iCheckConnIdleTime * 1000);

                            return true;
                        }
                        else
                        {
                            dch = LicenseState.ConnectionFailed;
                            if (!supressMessage)
                            {
                                ApplyFailureNotice(gch);
                            }
                            return false;
                        }
                    }
                    else
                    {
                        dch = LicenseState.Rejected;
                        if (!supressMessage)
                        {
                            ApplyWarningNotice(gch);
                        }
                        return false;
                    }
                }
                else
                {
                    dch = LicenseState.ConnectionFailed;
                    if (!supressMessage)
                    {
                        ApplyFailureNotice(gch);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                dch = LicenseState.ConnectionFailed;
                if (!supressMessage)
                {
                    ApplyFailureNotice(gch);
                }
                return false;
            }
        }

        private static void OnProcessExit(object sender, EventArgs e)
        {
            // Exceptions from the broadcast are swallowed so they can't disturb process shutdown.
            try
            {
                OnlineSession.BroadcastMessage(true);
            }
            catch { }
        }

        /// <summary>
        /// Handles the reply in the same steps as TryDecryptLicenseOffline, but the request goes
        /// over a NetTcpBinding channel to the URI in ch.LicenseNote. The reply is checked by
        /// LicenseSource.ValidateLicense without decryption, and success registers an OnlineSession
        /// and returns its SessionKey through machineEPString.
        /// </summary>
        internal static bool TryActivateOnline(byte[] aesKey, byte[] aesIV,
            LicenseSource ch, LicenseSource gch, ref LicenseState dch, bool supressMessage, bool supressCacheServerCreationPop,
            out string machineEPString, SecurityMode secureMode, NetworkCredential clientCrendential)
        {
            // Set first so every failure path hands back an empty string.
            machineEPString = "";

            try
            {
                // hasSignature makes the ProcessExit handler attach once, however many activations
                // run.
                if (!hasSignature)
                {
                    hasSignature = true;
                    AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
                }

                RandomNumberGenerator theRandom = RandomNumberGenerator.Create();
                byte[] sharedKey = new byte[8];
                theRandom.GetBytes(sharedKey);
                ulong localMessageID = BitConverter.ToUInt64(sharedKey, 0);
                byte[] clientIP = Encoding.Unicode.GetBytes(BuildFingerprint(true, true, true, true, true, true, true));
                string AuxClientIP = GetMachineKey();
                if (AuxClientIP != null && AuxClientIP.Length > 0 && AuxClientIP != ProtectionRuntime.CryptoHelpers.DecryptString(230))
                {
                    clientIP = Encoding.Unicode.GetBytes(AuxClientIP);
                }

                byte[] clientName = Encoding.Unicode.GetBytes(Environment.MachineName);
                // Request layout: byte 0 is 0, bytes 1–8 the nonce, byte 9 the identifier length,
                // the identifier, one byte of name length, then the UTF-16 machine name. A 40-byte
                // identifier and the name PC01 (8 bytes) make 11 + 40 + 8 = 59 bytes; either
                // length above 255 throws in Convert.ToByte and is caught as ConnectionFailed.
                byte[] tmpBuffer = new byte[11 + clientIP.Length + clientName.Length];

                tmpBuffer[0] = 0;
                Array.Copy(sharedKey, 0, tmpBuffer, 1, 8);
                tmpBuffer[9] = Convert.ToByte(clientIP.Length);
                Array.Copy(clientIP, 0, tmpBuffer, 10, clientIP.Length);
                tmpBuffer[10 + clientIP.Length] = Convert.ToByte(clientName.Length);
                Array.Copy(clientName, 0, tmpBuffer, 11 + clientIP.Length, clientName.Length);

                // A missing or malformed URI in ch.LicenseNote throws while building the address
                // and is handled by the catch as ConnectionFailed.
                EndpointAddress serverAddress = new EndpointAddress(
                     new Uri(ch.LicenseNote), new AddressHeader[0]);

                var binding = new NetTcpBinding(secureMode);
                binding.MaxConnections = 4500;
                var channelFactory = new ChannelFactory<IByteTransform>(
                    binding,
                    serverAddress);
                // Windows credentials are set only when supplied; otherwise the factory keeps its
                // defaults.
                if (clientCrendential != null)
                {
                    channelFactory.Credentials.Windows.ClientCredential =
                    clientCrendential;
                }
                var theInterface = channelFactory.CreateChannel();

                // Transform is a synchronous call on the channel; connection and timeout
                // exceptions reach the catch as ConnectionFailed.
                byte[] wrapResult = theInterface.Transform(tmpBuffer);
                if (wrapResult != null && wrapResult.Length > 0 && wrapResult[0] == 1)
                {
                    dch = LicenseState.Rejected;
                    if (!supressMessage)
                    {
                        ApplyWarningNotice(gch);
                    }
                    return false;
                }
                else if (wrapResult == null || wrapResult.Length == 0)
                {
                    dch = LicenseState.ConnectionFailed;
                    if (!supressMessage)
                    {
                        ApplyFailureNotice(gch);
                    }
                    return false;
                }

                byte[] decryptResult = wrapResult;

                if (LicenseSource.ValidateLicense(decryptResult))
                {

                    MemoryStream mstEncryptMsgBySharedKey = new MemoryStream(decryptResult);
                    BinaryReader bodEncryptMsgBySharedKey = new BinaryReader(mstEncryptMsgBySharedKey);
                    mstEncryptMsgBySharedKey.Position = 0;
                    int iRead = (bodEncryptMsgBySharedKey.ReadInt32());
                    var clientAestKey = bodEncryptMsgBySharedKey.ReadBytes(iRead);
                    var clientMessage = bodEncryptMsgBySharedKey.ReadBytes((int)(mstEncryptMsgBySharedKey.Length - 4 - clientAestKey.Length));
                    bodEncryptMsgBySharedKey.Close();

                    if (clientMessage.Length > 0 && clientMessage[0] == 0)
                    {
                        if (BytesMatchAt(sharedKey, clientMessage, 0, 1, 8))
                        {
                            byte[] bArrayGuid = new byte[16];
                            Array.Copy(clientMessage, 9, bArrayGuid, 0, 16);
                            Guid gClientTimer = new Guid(bArrayGuid);

                            int iCheckInterval = BitConverter.ToInt32(clientMessage, 25);
                            int iCheckConnIdleTime = BitConverter.ToInt32(clientMessage, 29);

                            // With supressCacheServerCreationPop set, existing sessions are
                            // stopped through StopAll before the new one is registered.
                            if (supressCacheServerCreationPop)
                            {
                                OnlineSession.StopAll();
                            }

                            // The session keeps the channel and factory created here and gets its
                            // own NetTcpBinding, built with the same security mode and connection
                            // limit.
                            var session =
                                new OnlineSession(
                                    localMessageID, clientIP, gClientTimer,
                                    iCheckInterval, ch.LicenseNote, iCheckConnIdleTime, gch,
                                    theInterface, channelFactory);

                            session.EndpointUrl = ch.LicenseNote;

                            session.TcpBinding =
                                new NetTcpBinding(secureMode);
                            session.TcpBinding.MaxConnections = 4500;
                            session.Credential = clientCrendential;

                            // Registration under SessionKey happens before the keep-alive timer is
                            // created, so the session is registered before its first keep-alive.
                            OnlineSession.Register(session.SessionKey, session);

                            session.KeepAliveTimer =
                                new Timer(
                                    new TimerCallback(session.SendKeepAlive),
                                    null,
                                    iCheckConnIdleTime * 1000, iCheckConnIdleTime * 1000);

                            machineEPString = session.SessionKey;
                            return true;
                        }
                        else
                        {
                            dch = LicenseState.ConnectionFailed;
                            if (!supressMessage)
                            {
                                ApplyFailureNotice(gch);
                            }
                            return false;
                        }
                    }
                    else
                    {
                        dch = LicenseState.Rejected;
                        if (!supressMessage)
                        {
                            ApplyWarningNotice(gch);
                        }
                        return false;
                    }
                }
                else
                {
                    dch = LicenseState.ConnectionFailed;
                    if (!supressMessage)
                    {
                        ApplyFailureNotice(gch);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                dch = LicenseState.ConnectionFailed;
                if (!supressMessage)
                {
                    ApplyFailureNotice(gch);
                }
                return false;
            }
        }

        private static void OnBackgroundWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Runs a cycle refresh, which always rebuilds and saves the identifiers.
            RefreshLicenseState(true);
        }

        internal static void RefreshLicenseState(bool isCycle)
        {
            // Runs on the first non-cycle call and on every cycle call; useCache is set at once,
            // so later non-cycle calls return without work.
            if (!useCache || isCycle)
            {
                useCache = true;

                string licenseKey = "";
                bool loaded;

                LicenseRecord record = null;
                try
                {
                    licenseKey = ComputeLicenseKey(false);
                    // The three loaders take the record by ref in turn (registry, disk, common
                    // data), all with the same licenseKey.
                    LoadFromRegistry(ref record, null, licenseKey);
                    LoadFromDisk(ref record, Type.GetTypeFromHandle(App.Metadata.MetadataResolver.GetTypeHandle(33554443)), licenseKey);
                    LoadFromCommonData(ref record, null, licenseKey);

                    // Only a non-cycle call reuses stored identifiers; a cycle call always
                    // rebuilds them below.
                    if (!isCycle)
                    {
                        if (record != null &&
                            record.Email != null &&
                            record.Email.Length > 0)
                        {

                            // Email holds three backslash-separated fields with empty segments
                            // removed, so fewer than three non-empty fields throw at the indexer
                            // and the catch marks the record as not loaded. Company holds the
                            // fallback key as Base64 of UTF-16 text.
                            var parts = record.Email.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                            hardwareId = parts[0].Trim();
                            licenseUrl = parts[1].Trim();
                            cachedKey = parts[2].Trim();
                            cachedFallbackKey = Encoding.Unicode.GetString(Convert.FromBase64String(record.Company));
                            loaded = true;
                        }
                        else
                            loaded = false;
                    }
                    else
                        loaded = false;
                }
                catch
                {
                    loaded = false;
                }

                // When GetKeyCode() equals KeyCode, the identifiers are rebuilt even if they
                // loaded.
                if (GetKeyCode() == KeyCode)
                {
                    loaded = false;
                }

                if (!loaded)
                {
                    hardwareId =
                        BuildHardwareId(true, true, true, true, true, true,
                        false);
                    licenseUrl = BuildSecondaryId(true, true, true, true, true, true,
                        false);
                    cachedKey =
                        BuildFingerprint(true, true, true, true, true, true,
                        false);

                    // The fallback key is the first non-empty one of registeredUser, fileHash and
                    // defaultOwner; if all are empty, cachedFallbackKey keeps its earlier value.
                    if (registeredUser != null && registeredUser.Length > 0)
                    {
                        cachedFallbackKey = registeredUser;
                    }
                    else if (fileHash != null && fileHash.Length > 0)
                    {
                        cachedFallbackKey = fileHash;
                    }
                    else if (defaultOwner != null && defaultOwner.Length > 0)
                    {
                        cachedFallbackKey = defaultOwner;
                    }

                    if (record == null)
                        record = new LicenseRecord();

                    // The separator from DecryptString(284) has to produce fields that the
                    // backslash split above can read back, or the next load fails in the catch and
                    // rebuilds.
                    record.Email =
                        hardwareId + ProtectionRuntime.CryptoHelpers.DecryptString(284) +
                        licenseUrl + ProtectionRuntime.CryptoHelpers.DecryptString(284) +
                        cachedKey;
                    record.Company =
                        Convert.ToBase64String(Encoding.Unicode.GetBytes(cachedFallbackKey));

                    SaveLicense(ref record, Type.GetTypeFromHandle(App.Metadata.MetadataResolver.GetTypeHandle(33554443)), false, licenseKey);
                }

                // Monitor.Enter with the ref flag lets finally release valueLock only when it was
                // really taken.
                bool gotLock = false;
                object lockObject = null;

                try
                {
                    Monitor.Enter(lockObject = valueLock, ref gotLock);

                    if (!isCycle)
                    {
                        // isValidated is tested and set under the lock, so two callers can't both
                        // start the 500 ms refresh timer and hook IdleTick; this happens only
                        // after identifiers loaded from storage.
                        if (loaded && !isValidated)
                        {
                            isValidated = true;

                            RefreshTimerHost.RefreshTimer =
                                new Timer(
                                    new TimerCallback(RefreshTimerHost.OnTimerTick),
                                    null,
                                    500, 500);
                            AppDomainHooks.LicenseCoordinator.IdleTick += UnhookRefresh;
                        }
                    }
                }
                finally
                {
                    if (gotLock) Monitor.Exit(lockObject);
                }
            }
        }

        private static void UnhookRefresh()
        {
            // The first IdleTick sets isCacheEnabled and detaches this handler; later calls find
            // the flag set and do nothing. A failure to detach is ignored.
            if (!isCacheEnabled)
            {
                isCacheEnabled = true;
                try
                {
                    AppDomainHooks.LicenseCoordinator.IdleTick -= UnhookRefresh;
                }
                catch
                {
                }
            }
        }
    }
}
