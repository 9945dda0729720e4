using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace SMNativeUtils
{
	/// <summary>
	/// A certificate (DER) and its RSA key, private parts included.
	/// </summary>
	public class SMCertificateData
	{
		public byte[] X509Bytes;
		public RSAParameters KeyParams;
	}
	
	public static class SMNativeUtilities
	{
		public static int GetLastError()
		{
			return Marshal.GetLastWin32Error();
		}
		
		/// <summary>
		/// A fresh RSA 2048 key and a self-signed certificate for it. Mono's TLS layer can't take a
		/// private key with a part that starts with a zero byte, so such keys are made again.
		/// </summary>
		public static SMCertificateData GeneratedCertificate()
		{
			SecureRandom random = new SecureRandom();
			RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
			generator.Init(new KeyGenerationParameters(random, 2048));
			
			AsymmetricCipherKeyPair keyPair;
			RSAParameters keyParams;
			do {
				keyPair = generator.GenerateKeyPair();
				keyParams = DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters) keyPair.Private);
			} while (Array.Exists(new byte[][] { keyParams.D, keyParams.P, keyParams.Q, keyParams.DP, keyParams.DQ, keyParams.InverseQ }, part => part[0] == 0));
			
			X509Name name = new X509Name("CN=AutoLoader Session");
			X509V3CertificateGenerator certificateGenerator = new X509V3CertificateGenerator();
			certificateGenerator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
			certificateGenerator.SetIssuerDN(name);
			certificateGenerator.SetSubjectDN(name);
			certificateGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
			certificateGenerator.SetNotAfter(DateTime.UtcNow.AddYears(10));
			certificateGenerator.SetPublicKey(keyPair.Public);
			X509Certificate certificate = certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random));
			
			return new SMCertificateData { X509Bytes = certificate.GetEncoded(), KeyParams = keyParams };
		}
	}
}
