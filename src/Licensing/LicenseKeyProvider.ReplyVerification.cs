/*
 * Checks a byte reply against a cached key package and returns true only if
 * LicenseKeyProvider.VerifySignature accepts it. On the first call the key package is built from
 * an embedded resource: the resource is decrypted in CBC mode and split into length-prefixed
 * chunks. Any failure while loading is swallowed, and verification then goes ahead with whatever
 * cachedKeyPackage holds.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.IO;
using System.Security.Cryptography;
namespace Licensing
{
	internal partial class LicenseKeyProvider : LicenseProvider
	{
		internal partial class LicenseSource
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static bool ValidateLicense(byte[] e)
			{
				try
				{
					try
					{
						// Loading happens only while cachedKeyPackage is null, so later calls
						// reuse the parsed package.
						if (cachedKeyPackage == null)
						{
							BinaryReader binaryReader = new BinaryReader(Type.GetTypeFromHandle(App.Metadata.MetadataResolver.GetTypeHandle(33554437)).Assembly.GetManifestResourceStream(ProtectionRuntime.CryptoHelpers.DecryptString(6662)));
							binaryReader.BaseStream.Position = 0L;
							byte[] array = binaryReader.ReadBytes((int)binaryReader.BaseStream.Length);
							byte[] key = new byte[32];
							byte[] iV = new byte[16];
							SymmetricAlgorithm symmetricAlgorithm = ProtectionRuntime.CryptoHelpers.CreateSymmetricAlgorithm();
							symmetricAlgorithm.Mode = CipherMode.CBC;
							ICryptoTransform transform = symmetricAlgorithm.CreateDecryptor(key, iV);
							MemoryStream memoryStream = new MemoryStream();
							CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
							cryptoStream.Write(array, 0, array.Length);
							// FlushFinalBlock processes the last block and its padding; without it
							// memoryStream would miss the final bytes.
							cryptoStream.FlushFinalBlock();
							byte[] buffer = memoryStream.ToArray();
							memoryStream.Close();
							cryptoStream.Close();
							binaryReader.Close();
							cachedKeyPackage = new KeyPackage(1024);
							int offset = 0;
							// Chunks are read in this fixed order, and ReadPrefixedBytes advances offset
							// past each one.
							cachedKeyPackage.Modulus = new KeyMaterial(ReadPrefixedBytes(ref offset, buffer));
							cachedKeyPackage.Exponent = new KeyMaterial(ReadPrefixedBytes(ref offset, buffer));
							// The remaining six chunks are read only when at least two bytes are
							// left, e.g. a 100-byte buffer with offset 98 reads them, but offset
							// 99 does not.
							if (offset < buffer.Length - 1)
							{
								cachedKeyPackage.P = new KeyMaterial(ReadPrefixedBytes(ref offset, buffer));
								cachedKeyPackage.Q = new KeyMaterial(ReadPrefixedBytes(ref offset, buffer));
								cachedKeyPackage.DP = new KeyMaterial(ReadPrefixedBytes(ref offset, buffer));
								cachedKeyPackage.DQ = new KeyMaterial(ReadPrefixedBytes(ref offset, buffer));
								cachedKeyPackage.InverseQ = new KeyMaterial(ReadPrefixedBytes(ref offset, buffer));
								cachedKeyPackage.D = new KeyMaterial(ReadPrefixedBytes(ref offset, buffer));
							}
						}
					}
					catch
					{
					}
					// A null reply is rejected before any parsing.
					if (e == null)
						return false;
					MemoryStream input = new MemoryStream(e);
					BinaryReader binaryReader2 = new BinaryReader(input);
					input.Position = 0L;
					// The reply is a 4-byte little-endian length, that many leading bytes, then
					// the rest; e.g. a 140-byte reply with length 128 leaves 140 - 4 - 128 = 8
					// bytes.
					byte[] array2 = binaryReader2.ReadBytes(binaryReader2.ReadInt32());
					byte[] bytes = binaryReader2.ReadBytes((int)(input.Length - 4 - array2.Length));
					binaryReader2.Close();
					return LicenseKeyProvider.VerifySignature(cachedKeyPackage, bytes, array2);
				}
				catch
				{
					// Any parsing or verification exception, such as a negative length prefix,
					// makes the result false.
					return false;
				}
			}
		}
	}
}
