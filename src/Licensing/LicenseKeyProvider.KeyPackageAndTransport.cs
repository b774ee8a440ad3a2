using System;
using System.ComponentModel;
using System.Numerics;
using System.Security.Cryptography;
using System.ServiceModel;

namespace Licensing
{
	/// <summary>
	/// The licence server's contract: one request in, one reply out.
	/// </summary>
	[ServiceContract]
	internal interface IByteTransform
	{
		[OperationContract]
		byte[] Transform(byte[] data);
	}

	internal partial class LicenseKeyProvider : LicenseProvider
	{
		/// <summary>
		/// A non-negative big integer read from big-endian bytes.
		/// </summary>
		internal class KeyMaterial
		{
			internal readonly BigInteger Value;

			internal KeyMaterial(byte[] bigEndian)
			{
				// Little-endian with a trailing zero byte, so the value is never negative.
				byte[] littleEndian = new byte[bigEndian.Length + 1];
				for (int i = 0; i < bigEndian.Length; i++)
				{
					littleEndian[i] = bigEndian[bigEndian.Length - 1 - i];
				}
				Value = new BigInteger(littleEndian);
			}

			/// <summary>
			/// Big-endian bytes without leading zeros.
			/// </summary>
			internal byte[] GetBytes()
			{
				byte[] littleEndian = Value.ToByteArray();
				int length = littleEndian.Length;
				while (length > 1 && littleEndian[length - 1] == 0)
				{
					length--;
				}
				byte[] bigEndian = new byte[length];
				for (int i = 0; i < length; i++)
				{
					bigEndian[i] = littleEndian[length - 1 - i];
				}
				return bigEndian;
			}
		}

		internal partial class KeyPackage : RSA
		{
			// DigestInfo header of a SHA-1 digest in a PKCS#1 v1.5 signature.
			private static readonly byte[] Sha1DigestInfo = { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2b, 0x0e, 0x03, 0x02, 0x1a, 0x05, 0x00, 0x04, 0x14 };

			internal KeyPackage(int keySize)
			{
				KeySize = keySize;
			}

			public override void ImportParameters(RSAParameters parameters)
			{
				Modulus = new KeyMaterial(parameters.Modulus);
				Exponent = new KeyMaterial(parameters.Exponent);
				if (parameters.D != null)
				{
					D = new KeyMaterial(parameters.D);
					P = new KeyMaterial(parameters.P);
					Q = new KeyMaterial(parameters.Q);
					DP = new KeyMaterial(parameters.DP);
					DQ = new KeyMaterial(parameters.DQ);
					InverseQ = new KeyMaterial(parameters.InverseQ);
				}
			}

			public override RSAParameters ExportParameters(bool includePrivateParameters)
			{
				RSAParameters parameters = new RSAParameters();
				parameters.Modulus = Modulus.GetBytes();
				parameters.Exponent = Exponent.GetBytes();
				if (includePrivateParameters)
				{
					if (D == null)
					{
						throw new CryptographicException();
					}
					parameters.D = D.GetBytes();
					parameters.P = P.GetBytes();
					parameters.Q = Q.GetBytes();
					parameters.DP = DP.GetBytes();
					parameters.DQ = DQ.GetBytes();
					parameters.InverseQ = InverseQ.GetBytes();
				}
				return parameters;
			}

			/// <summary>
			/// RSA PKCS#1 v1.5 verification over SHA-1: the signature raised to Exponent modulo
			/// Modulus must equal the padded DigestInfo of data.
			/// </summary>
			internal bool VerifyData(byte[] data, byte[] signature)
			{
				byte[] digest;
				using (SHA1 sha1 = SHA1.Create())
				{
					digest = sha1.ComputeHash(data);
				}
				// 00 01 FF..FF 00 DigestInfo digest, as long as the modulus.
				byte[] encoded = new byte[Modulus.GetBytes().Length];
				int digestInfoStart = encoded.Length - Sha1DigestInfo.Length - digest.Length;
				encoded[1] = 1;
				for (int i = 2; i < digestInfoStart - 1; i++)
				{
					encoded[i] = 0xFF;
				}
				Array.Copy(Sha1DigestInfo, 0, encoded, digestInfoStart, Sha1DigestInfo.Length);
				Array.Copy(digest, 0, encoded, encoded.Length - digest.Length, digest.Length);
				BigInteger value = new KeyMaterial(signature).Value;
				return value < Modulus.Value && BigInteger.ModPow(value, Exponent.Value, Modulus.Value) == new KeyMaterial(encoded).Value;
			}
		}

		/// <summary>
		/// Sends one request to the licence server at an address and returns its reply.
		/// </summary>
		internal class MessageSigner
		{
			private readonly string address;

			internal MessageSigner(string address)
			{
				this.address = address;
			}

			/// <summary>
			/// Exceptions reach the caller; the channel is aborted first.
			/// </summary>
			internal byte[] Exchange(byte[] request)
			{
				ChannelFactory<IByteTransform> factory = new ChannelFactory<IByteTransform>(new NetTcpBinding(SecurityMode.None), new EndpointAddress(address));
				IByteTransform channel = factory.CreateChannel();
				try
				{
					byte[] reply = channel.Transform(request);
					((IClientChannel)channel).Close();
					factory.Close();
					return reply;
				}
				catch
				{
					((IClientChannel)channel).Abort();
					factory.Abort();
					throw;
				}
			}
		}
	}
}
