/*
 * Builds hardware fingerprints and license key strings for the license provider, and wraps file
 * reads and writes. BuildFingerprint hashes each selected hardware identifier, or the text built
 * so far when that part is not selected, and appends two formatted hash bytes per part.
 * BuildComputedKey and ComputeLicenseKey share one pipeline: optionally prepend KeyPrefix, encrypt
 * with AesEncryptToBase64, format the first 16 bytes of the Unicode-encoded Base64 text, wrap the
 * result in fixed text, then insert four separators. With updateState true, ComputeLicenseKey
 * first runs BuildComputedKey and then stores its own key in Description, so both static fields
 * change. BuildFingerprint is the only method here that takes ContextLock.
 */
namespace Licensing
{
    using ProtectionRuntime;
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;

    internal partial class LicenseKeyProvider : LicenseProvider
    {
        /// <summary>
        /// Holds ContextLock for the whole build. When useStoredValue is true and cachedKey has at
        /// least 29 characters, it passes the same six flags to BuildFromStoredFingerprint and
        /// skips every hardware query. Otherwise it produces six parts in a fixed order: system,
        /// processor, adapter, board, disk and BIOS.
        /// </summary>
        internal static string BuildFingerprint(bool includeProcessor, bool includeAdapter, bool includeBoard, bool includeDisk, bool includeSystem, bool includeBios, bool useStoredValue)
        {
            bool lockTaken = false;
            object lockObject = null;
            try
            {
                // Enter sits inside the try with ref lockTaken, so the finally block calls Exit
                // only when the lock was really acquired. Exit uses the captured lockObject rather
                // than reading ContextLock again.
                Monitor.Enter(lockObject = LicenseKeyProvider.ContextLock, ref lockTaken);
                if (useStoredValue && LicenseKeyProvider.cachedKey != null && LicenseKeyProvider.cachedKey.Length >= 29)
                {
                    return LicenseKeyProvider.BuildFromStoredFingerprint(LicenseKeyProvider.cachedKey, includeProcessor, includeAdapter, includeBoard, includeDisk, includeSystem, includeBios);
                }
                string text = "";
                // The system part comes first. When it is excluded, text starts from a fixed
                // string, and the next excluded part hashes that string.
                if (includeSystem)
                {
                    // Indexes up to 15 are read from ComputeHash's output across the branches, so
                    // that output must be at least 16 bytes long.
                    byte[] array = CryptoHelpers.ComputeHash(Encoding.Unicode.GetBytes(LicenseKeyProvider.GetSystemSerial()));
                    text = array[3].ToString(CryptoHelpers.DecryptString(1726));
                    text = text + array[11].ToString(CryptoHelpers.DecryptString(1726)) + CryptoHelpers.DecryptString(60);
                }
                else
                {
                    text = CryptoHelpers.DecryptString(1734);
                }
                if (includeProcessor)
                {
                    byte[] array = CryptoHelpers.ComputeHash(Encoding.Unicode.GetBytes(LicenseKeyProvider.GetProcessorId()));
                    text += array[3].ToString(CryptoHelpers.DecryptString(1726));
                    text = text + array[11].ToString(CryptoHelpers.DecryptString(1726)) + CryptoHelpers.DecryptString(60);
                }
                else
                {
                    // An excluded part hashes the text built so far instead of a hardware value.
                    // Its bytes therefore depend on every earlier part and flag, and changing the
                    // order of the blocks changes the fingerprint.
                    byte[] array = CryptoHelpers.ComputeHash(Encoding.Unicode.GetBytes(text));
                    text += array[6].ToString(CryptoHelpers.DecryptString(1726));
                    text = text + array[7].ToString(CryptoHelpers.DecryptString(1726)) + CryptoHelpers.DecryptString(60);
                }
                if (includeAdapter)
                {
                    byte[] array = CryptoHelpers.ComputeHash(Encoding.Unicode.GetBytes(LicenseKeyProvider.GetAdapterAddress()));
                    text += array[3].ToString(CryptoHelpers.DecryptString(1726));
                    text = text + array[11].ToString(CryptoHelpers.DecryptString(1726)) + CryptoHelpers.DecryptString(60);
                }
                else
                {
                    byte[] array = CryptoHelpers.ComputeHash(Encoding.Unicode.GetBytes(text));
                    text += array[15].ToString(CryptoHelpers.DecryptString(1726));
                    text = text + array[7].ToString(CryptoHelpers.DecryptString(1726)) + CryptoHelpers.DecryptString(60);
                }
                if (includeBoard)
                {
                    byte[] array = CryptoHelpers.ComputeHash(Encoding.Unicode.GetBytes(LicenseKeyProvider.GetBoardSerial()));
                    text += array[3].ToString(CryptoHelpers.DecryptString(1726));
                    text = text + array[11].ToString(CryptoHelpers.DecryptString(1726)) + CryptoHelpers.DecryptString(60);
                }
                else
                {
                    byte[] array = CryptoHelpers.ComputeHash(Encoding.Unicode.GetBytes(text));
                    text += array[2].ToString(CryptoHelpers.DecryptString(1726));
                    text = text + array[14].ToString(CryptoHelpers.DecryptString(1726)) + CryptoHelpers.DecryptString(60);
                }
                if (includeDisk)
                {
                    byte[] array = CryptoHelpers.ComputeHash(Encoding.Unicode.GetBytes(LicenseKeyProvider.GetDiskSerial()));
                    text += array[3].ToString(CryptoHelpers.DecryptString(1726));
                    text = text + array[11].ToString(CryptoHelpers.DecryptString(1726)) + CryptoHelpers.DecryptString(60);
                }
                else
                {
                    byte[] array = CryptoHelpers.ComputeHash(Encoding.Unicode.GetBytes(text));
                    text += array[1].ToString(CryptoHelpers.DecryptString(1726));
                    text = text + array[9].ToString(CryptoHelpers.DecryptString(1726)) + CryptoHelpers.DecryptString(60);
                }
                // BIOS is the last part, so no separator follows it. The result has six parts
                // joined by five separators.
                if (includeBios)
                {
                    byte[] array = CryptoHelpers.ComputeHash(Encoding.Unicode.GetBytes(LicenseKeyProvider.GetBiosSerial()));
                    text += array[3].ToString(CryptoHelpers.DecryptString(1726));
                    text += array[11].ToString(CryptoHelpers.DecryptString(1726));
                }
                else
                {
                    byte[] array = CryptoHelpers.ComputeHash(Encoding.Unicode.GetBytes(text));
                    text += array[6].ToString(CryptoHelpers.DecryptString(1726));
                    text += array[8].ToString(CryptoHelpers.DecryptString(1726));
                }
                return text;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }

        /// <summary>
        /// Encrypts the UTF-16 bytes of plainText in CBC mode with the key and IV built below and
        /// returns Base64. The key and IV are built inside the method, so equal input gives equal
        /// output, and the key builders rely on that to give repeatable keys. The algorithm from
        /// CreateSymmetricAlgorithm must accept a 32-byte key and a 16-byte IV.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string AesEncryptToBase64(string plainText)
        {
            byte[] key = new byte[32]
            {
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };
            byte[] iv = new byte[16]
            {
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };
            SymmetricAlgorithm algorithm = CryptoHelpers.CreateSymmetricAlgorithm();
            algorithm.Mode = CipherMode.CBC;
            ICryptoTransform transform = algorithm.CreateEncryptor(key, iv);
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
            byte[] input = Encoding.Unicode.GetBytes(plainText);
            cryptoStream.Write(input, 0, input.Length);
            // Writes the final block into memoryStream. Reading the array before this call would
            // leave that block out.
            cryptoStream.FlushFinalBlock();
            byte[] output = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            return Convert.ToBase64String(output);
        }

        /// <summary>
        /// Builds a key from a fixed string instead of a hardware value. With updateState false it
        /// leaves the shared fields alone and ignores KeyPrefix.
        /// </summary>
        internal static string ComputeLicenseKey(bool updateState)
        {
            if (updateState)
            {
                LicenseKeyProvider.BuildComputedKey();
            }
            string text = CryptoHelpers.DecryptString(1764);
            if (updateState && LicenseKeyProvider.KeyPrefix.Length > 0)
            {
                text = LicenseKeyProvider.KeyPrefix + text;
            }
            text = LicenseKeyProvider.AesEncryptToBase64(text);
            // Base64 characters are ASCII, so in UTF-16 each one takes two bytes and every odd
            // byte is zero. The 16 bytes read here cover the first 8 Base64 characters, so the
            // Base64 text must have at least 8 characters or the indexer throws.
            byte[] array = Encoding.Unicode.GetBytes(text);
            text = "";
            for (int i = 0; i < 16; i++)
            {
                text += array[i].ToString(CryptoHelpers.DecryptString(1726));
            }
            text = CryptoHelpers.DecryptString(1848) + text + CryptoHelpers.DecryptString(1854);
            // Each Insert works on the string as already lengthened by the earlier ones, so its
            // index counts the separators inserted before it. The calls must keep this order, and
            // the string must still reach index 24 at the last call.
            text = text.Insert(9, CryptoHelpers.DecryptString(60));
            text = text.Insert(14, CryptoHelpers.DecryptString(60));
            text = text.Insert(19, CryptoHelpers.DecryptString(60));
            text = text.Insert(24, CryptoHelpers.DecryptString(60));
            if (updateState)
            {
                // Only an updating call publishes its key to Description.
                LicenseKeyProvider.Description = text;
            }
            return text;
        }

        /// <summary>
        /// Sets ComputedKey step by step and returns its final value. The source is hardwareId when
        /// it has at least 29 characters. Otherwise it is the board serial, then the machine name,
        /// then the processor id, and each later lookup runs only if the one before it threw. A
        /// lookup that returns normally ends the chain, even if it returns an empty string.
        /// </summary>
        internal static string BuildComputedKey()
        {
            LicenseKeyProvider.ComputedKey = "";
            if (LicenseKeyProvider.hardwareId != null && LicenseKeyProvider.hardwareId.Length >= 29)
            {
                LicenseKeyProvider.ComputedKey = LicenseKeyProvider.hardwareId;
            }
            else
            {
                try
                {
                    LicenseKeyProvider.ComputedKey = LicenseKeyProvider.GetBoardSerial();
                }
                catch
                {
                    try
                    {
                        LicenseKeyProvider.ComputedKey = LicenseKeyProvider.GetMachineName();
                    }
                    catch
                    {
                        try
                        {
                            LicenseKeyProvider.ComputedKey = LicenseKeyProvider.GetProcessorId();
                        }
                        catch
                        {
                            // If every lookup throws, the key comes only from the fixed suffix and
                            // KeyPrefix, so every such machine gets the same key.
                            LicenseKeyProvider.ComputedKey = "";
                        }
                    }
                }
            }
            LicenseKeyProvider.ComputedKey += CryptoHelpers.DecryptString(1860);
            // KeyPrefix must not be null, since its Length is read unconditionally.
            if (LicenseKeyProvider.KeyPrefix.Length > 0)
            {
                LicenseKeyProvider.ComputedKey = LicenseKeyProvider.KeyPrefix + LicenseKeyProvider.ComputedKey;
            }
            LicenseKeyProvider.ComputedKey = LicenseKeyProvider.AesEncryptToBase64(LicenseKeyProvider.ComputedKey);
            byte[] array = Encoding.Unicode.GetBytes(LicenseKeyProvider.ComputedKey);
            LicenseKeyProvider.ComputedKey = "";
            for (int i = 0; i < 16; i++)
            {
                LicenseKeyProvider.ComputedKey += array[i].ToString(CryptoHelpers.DecryptString(1726));
            }
            // From here on, the formatting matches ComputeLicenseKey step for step, so both kinds
            // of key share one layout.
            LicenseKeyProvider.ComputedKey = CryptoHelpers.DecryptString(1848) + LicenseKeyProvider.ComputedKey + CryptoHelpers.DecryptString(1854);
            LicenseKeyProvider.ComputedKey = LicenseKeyProvider.ComputedKey.Insert(9, CryptoHelpers.DecryptString(60));
            LicenseKeyProvider.ComputedKey = LicenseKeyProvider.ComputedKey.Insert(14, CryptoHelpers.DecryptString(60));
            LicenseKeyProvider.ComputedKey = LicenseKeyProvider.ComputedKey.Insert(19, CryptoHelpers.DecryptString(60));
            LicenseKeyProvider.ComputedKey = LicenseKeyProvider.ComputedKey.Insert(24, CryptoHelpers.DecryptString(60));
            return LicenseKeyProvider.ComputedKey;
        }

        /// <summary>
        /// Writes source to the file name under path. Any failure yields 0 bytes written instead
        /// of an exception.
        /// </summary>
        internal static uint SafeWriteString(string path, string name, string source)
        {
            uint result;
            try
            {
                // WriteNativeFile takes source first, unlike this method's parameter order.
                result = LicenseKeyProvider.WriteNativeFile(source, path, name);
            }
            catch
            {
                result = 0u;
            }
            return result;
        }

        /// <summary>
        /// Returns the file text, or an empty string on any failure. The failures include a file
        /// that cannot be opened, because ReadNativeFile throws in that case.
        /// </summary>
        internal static string SafeReadString(string basePath, string suffix)
        {
            string result;
            try
            {
                result = LicenseKeyProvider.ReadNativeFile(basePath, suffix);
            }
            catch
            {
                result = "";
            }
            return result;
        }

        /// <summary>
        /// Builds a KeyPackage of keySize and loads its key from xml. Exceptions from FromXmlString
        /// reach the caller.
        /// </summary>
        internal static LicenseKeyProvider.KeyPackage CreateVerifier(string xml, int keySize)
        {
            LicenseKeyProvider.KeyPackage keyPackage = new LicenseKeyProvider.KeyPackage(keySize);
            keyPackage.FromXmlString(xml);
            return keyPackage;
        }

        /// <summary>
        /// Returns VerifyData's result directly, without handling any exception.
        /// </summary>
        internal static bool VerifySignature(LicenseKeyProvider.KeyPackage keyPackage, byte[] data, byte[] signature)
        {
            return keyPackage.VerifyData(data, signature);
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than requested. The length is cast to int, so
        /// the file must be shorter than int.MaxValue bytes.
        /// </summary>
        internal static byte[] ReadFileBytes(string path)
        {
            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int offset = 0;
                int remaining = (int)fileStream.Length;
                byte[] bytes = new byte[remaining];
                while (remaining > 0)
                {
                    int read = fileStream.Read(bytes, offset, remaining);
                    offset += read;
                    remaining -= read;
                }
                return bytes;
            }
        }

        public static void WriteFileBytes(string path, byte[] data)
        {
            // FileMode.Create makes a new file or truncates an existing one. FileShare.Read lets
            // other readers open it during the write.
            using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                fileStream.Write(data, 0, data.Length);
            }
        }

        private static string ReadNativeFile(string basePath, string suffix)
        {
            // The path is basePath, then a fixed separator string, then suffix. In this unsigned
            // form, uint.MaxValue is the invalid handle value that CreateFile returns on failure.
            uint handle = LicenseKeyProvider.CreateFile(basePath + CryptoHelpers.DecryptString(1944) + suffix, LicenseKeyProvider.BitFlag31, LicenseKeyProvider.FileShareRead, IntPtr.Zero, LicenseKeyProvider.OpenExisting, 0u, IntPtr.Zero);
            if (handle != uint.MaxValue)
            {
                // With a null high-order pointer, GetFileSize gives only the low 32 bits of the
                // size.
                uint size = LicenseKeyProvider.GetFileSize(handle, IntPtr.Zero);
                byte[] buffer = new byte[(long)size];
                uint bytesRead = 0u;
                LicenseKeyProvider.ReadFile(handle, buffer, size, ref bytesRead, IntPtr.Zero);
                LicenseKeyProvider.CloseHandle(handle);
                // Decodes the whole buffer as ASCII, using its allocated length rather than
                // bytesRead.
                return Encoding.ASCII.GetString(buffer, 0, buffer.Length);
            }
            // Throws with basePath as the message. SafeReadString turns this into an empty string.
            throw new Exception(basePath);
        }
    }

}
