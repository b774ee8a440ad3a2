using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using ProtectionRuntime;

namespace Licensing
{
	internal partial class LicenseKeyProvider : LicenseProvider
	{
		// Machine traits. Each throws when its trait cannot be read, so BuildComputedKey can fall
		// back to the next source.

		internal static string GetProcessorId()
		{
			return ReadManagementValues("Win32_Processor", "ProcessorId")[0];
		}

		internal static string GetAdapterAddress()
		{
			return GetAdapterAddresses()[0];
		}

		internal static string GetBoardSerial()
		{
			return ReadManagementValues("Win32_BaseBoard", "SerialNumber")[0];
		}

		internal static string GetDiskSerial()
		{
			return GetDiskSerials()[0];
		}

		/// <summary>
		/// The serial of every disk drive.
		/// </summary>
		private static List<string> GetDiskSerials()
		{
			return ReadManagementValues("Win32_DiskDrive", "SerialNumber");
		}

		internal static string GetSystemSerial()
		{
			return ReadManagementValues("Win32_OperatingSystem", "SerialNumber")[0];
		}

		internal static string GetBiosSerial()
		{
			return ReadManagementValues("Win32_BIOS", "SerialNumber")[0];
		}

		internal static string GetMachineName()
		{
			return Environment.MachineName;
		}

		/// <summary>
		/// The values of one property over every instance of a WMI class; instances without a
		/// value are left out.
		/// </summary>
		private static List<string> ReadManagementValues(string className, string propertyName)
		{
			List<string> values = new List<string>();
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + propertyName + " FROM " + className))
			{
				foreach (ManagementBaseObject item in searcher.Get())
				{
					if (item[propertyName] != null)
					{
						values.Add(item[propertyName].ToString());
					}
				}
			}
			return values;
		}

		/// <summary>
		/// The address of every network adapter, in the order GetAdaptersInfo lists them.
		/// </summary>
		private static List<string> GetAdapterAddresses()
		{
			long size = 0;
			GetAdaptersInfo(IntPtr.Zero, ref size);
			IntPtr buffer = Marshal.AllocHGlobal((int)size);
			try
			{
				if (GetAdaptersInfo(buffer, ref size) != 0)
				{
					throw new InvalidOperationException();
				}
				List<string> addresses = new List<string>();
				for (IntPtr entry = buffer; entry != IntPtr.Zero; )
				{
					IP_ADAPTER_INFO adapter = (IP_ADAPTER_INFO)Marshal.PtrToStructure(entry, typeof(IP_ADAPTER_INFO));
					addresses.Add(BitConverter.ToString(adapter.Address, 0, (int)adapter.AddressLength));
					entry = adapter.Next;
				}
				return addresses;
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>
		/// The segment that BuildFingerprint takes from an included trait's digest: bytes 3 and 11.
		/// </summary>
		private static string TraitSegment(byte[] digest)
		{
			return digest[3].ToString(CryptoHelpers.DecryptString(1726)) + digest[11].ToString(CryptoHelpers.DecryptString(1726));
		}

		private static bool IsAcceptedSegment(string segment, Func<List<string>> readTraits)
		{
			try
			{
				return readTraits().Exists(trait => TraitSegment(CryptoHelpers.ComputeHash(Encoding.Unicode.GetBytes(trait))) == segment);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// True when the segment matches the address of any network adapter, not only the first.
		/// </summary>
		internal static bool IsAcceptedThirdSegment(string segment)
		{
			return IsAcceptedSegment(segment, GetAdapterAddresses);
		}

		/// <summary>
		/// True when the segment matches the serial of any disk drive, not only the first.
		/// </summary>
		internal static bool IsAcceptedFifthSegment(string segment)
		{
			return IsAcceptedSegment(segment, GetDiskSerials);
		}

		/// <summary>
		/// The fingerprint that BuildFingerprint gives for these flags on the machine that produced
		/// stored, a fingerprint built with all six sources. Included segments are copied from
		/// stored; excluded ones are derived from the text so far, as BuildFingerprint does.
		/// </summary>
		private static string BuildFromStoredFingerprint(string stored, bool includeProcessor, bool includeAdapter, bool includeBoard, bool includeDisk, bool includeSystem, bool includeBios)
		{
			// BuildFingerprint's order system, processor, adapter, board, disk, BIOS, and the digest
			// bytes that each excluded source takes; an excluded system serial is a fixed text that
			// holds its own separator.
			bool[] included = { includeSystem, includeProcessor, includeAdapter, includeBoard, includeDisk, includeBios };
			int[,] excludedBytes = { { 0, 0 }, { 6, 7 }, { 15, 7 }, { 2, 14 }, { 1, 9 }, { 6, 8 } };
			string text = "";
			for (int i = 0; i < 6; i++)
			{
				if (i == 0 && !includeSystem)
				{
					text = CryptoHelpers.DecryptString(1734);
					continue;
				}
				if (included[i])
				{
					text += stored.Substring(i * 5, 4);
				}
				else
				{
					byte[] array = CryptoHelpers.ComputeHash(Encoding.Unicode.GetBytes(text));
					text += array[excludedBytes[i, 0]].ToString(CryptoHelpers.DecryptString(1726)) + array[excludedBytes[i, 1]].ToString(CryptoHelpers.DecryptString(1726));
				}
				if (i < 5)
				{
					text += CryptoHelpers.DecryptString(60);
				}
			}
			return text;
		}

		internal static string BuildHardwareId(bool includeProcessor, bool includeAdapter, bool includeBoard, bool includeDisk, bool includeSystem, bool includeBios, bool useStoredValue)
		{
			return BuildDigestFingerprint(hardwareId, SHA1.Create(), includeProcessor, includeAdapter, includeBoard, includeDisk, includeSystem, includeBios, useStoredValue);
		}

		internal static string BuildSecondaryId(bool includeProcessor, bool includeAdapter, bool includeBoard, bool includeDisk, bool includeSystem, bool includeBios, bool useStoredValue)
		{
			return BuildDigestFingerprint(licenseUrl, SHA256.Create(), includeProcessor, includeAdapter, includeBoard, includeDisk, includeSystem, includeBios, useStoredValue);
		}

		/// <summary>
		/// BuildFingerprint's sources, order and separators over another digest. An excluded
		/// source takes the digest of the empty text.
		/// </summary>
		private static string BuildDigestFingerprint(string stored, HashAlgorithm digest, bool includeProcessor, bool includeAdapter, bool includeBoard, bool includeDisk, bool includeSystem, bool includeBios, bool useStoredValue)
		{
			if (useStoredValue && stored != null && stored.Length >= 29)
			{
				return BuildFromStoredFingerprint(stored, includeProcessor, includeAdapter, includeBoard, includeDisk, includeSystem, includeBios);
			}
			using (digest)
			{
				Func<bool, Func<string>, string> segment = (include, readTrait) => TraitSegment(digest.ComputeHash(Encoding.Unicode.GetBytes(include ? readTrait() : "")));
				string separator = CryptoHelpers.DecryptString(60);
				return segment(includeSystem, GetSystemSerial) + separator + segment(includeProcessor, GetProcessorId) + separator + segment(includeAdapter, GetAdapterAddress) + separator
					+ segment(includeBoard, GetBoardSerial) + separator + segment(includeDisk, GetDiskSerial) + separator + segment(includeBios, GetBiosSerial);
			}
		}

		/// <summary>
		/// The fallback key that RefreshLicenseState keeps in the record's Company field.
		/// </summary>
		internal static string GetMachineKey()
		{
			return cachedFallbackKey;
		}

		/// <summary>
		/// The write twin of ReadNativeFile: stores the text's ASCII bytes, replacing any file, and
		/// returns the number of bytes written. A failed open throws the path.
		/// </summary>
		private static uint WriteNativeFile(string source, string path, string name)
		{
			uint handle = CreateFile(path + CryptoHelpers.DecryptString(1944) + name, BitFlag30, 0, IntPtr.Zero, CreateAlways, 0, IntPtr.Zero);
			if (handle == uint.MaxValue)
			{
				throw new Exception(path);
			}
			byte[] buffer = Encoding.ASCII.GetBytes(source);
			uint written = 0u;
			WriteFile(handle, buffer, (uint)buffer.Length, ref written, IntPtr.Zero);
			CloseHandle(handle);
			return written;
		}
	}
}
