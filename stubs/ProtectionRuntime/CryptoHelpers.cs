// Stand-in for the protection runtime, which the first commit does not hold. It is compiled
// into sslcore.dll, since the integrity checks and type tokens refer to this assembly.
using System;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace ProtectionRuntime
{
	internal static class CryptoHelpers
	{
		/// <summary>
		/// The encrypted string table that the offset points into is not in the project, and it is
		/// not decoded here, so every offset gives an empty string.
		/// </summary>
		internal static string DecryptString(int offset)
		{
			return string.Empty;
		}

		/// <summary>
		/// Base64 of SHA-256 over the UTF-8 bytes of text followed by salt.
		/// </summary>
		internal static string HashWithSalt(string text, string salt)
		{
			using (SHA256 sha256 = SHA256.Create())
			{
				return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(text + salt)));
			}
		}

		internal static void FailIntegrity()
		{
			throw new SecurityException("The assembly failed its integrity check.");
		}

		internal static SymmetricAlgorithm CreateSymmetricAlgorithm()
		{
			return Aes.Create();
		}

		/// <summary>
		/// MD5 of data, 16 bytes.
		/// </summary>
		internal static byte[] ComputeHash(byte[] data)
		{
			using (MD5 md5 = MD5.Create())
			{
				return md5.ComputeHash(data);
			}
		}

		/// <summary>
		/// AES-CBC with the all-zero 32-byte key and 16-byte IV that AesEncryptToBase64 uses.
		/// </summary>
		internal static byte[] Encrypt(byte[] data)
		{
			using (SymmetricAlgorithm algorithm = CreateSymmetricAlgorithm())
			using (ICryptoTransform transform = algorithm.CreateEncryptor(new byte[32], new byte[16]))
			{
				return transform.TransformFinalBlock(data, 0, data.Length);
			}
		}

		internal static string GetAssemblyLocation(Assembly assembly)
		{
			return assembly.Location;
		}
	}
}
