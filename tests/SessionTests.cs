using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using AutoLoader;
using SMBonjour;
using Xunit;

// ALSSLProvider's and the muxer's wait handles are named, so every instance in one process
// shares them: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoLoader.Tests
{
	public class SessionTests
	{
		const int Timeout = 10000;
		
		[Fact]
		public void StartServerPublishesTheSessionAndStopWithdrawsIt()
		{
			ALSession session = new ALSession("_job1._tcp");
			ManualResetEvent interrupted = new ManualResetEvent(false);
			session.ALSessionInterruptedEvent += s => interrupted.Set();
			Assert.True(session.StartServer());
			Assert.False(session.StartServer());
			
			BonjourServer service = Assert.Single(BonjourServer.Published("_job1._tcp"));
			Assert.Matches("^AL-[0-9]{8}$", service.Name);
			Assert.Equal(session.Name, service.Name);
			Assert.True(service.Port >= 1050);
			foreach (string key in new string[] { "version", "pc", "os-version", "model", "name", "capabilities" }) {
				Assert.True(service.TxtRecord.ContainsKey(key), key);
			}
			byte[] publicKey = ALSSLProvider.SessionCertificate().GetPublicKey();
			List<byte> joined = new List<byte>();
			for (int i = 0; service.TxtRecord.ContainsKey("public-key-" + i); i++) {
				byte[] chunk = (byte[]) service.TxtRecord["public-key-" + i];
				Assert.True(chunk.Length <= 128);
				joined.AddRange(chunk);
			}
			Assert.Equal(publicKey, joined.ToArray());
			
			// The port takes a TCP connection; a peer that shows no TLS is closed again
			using (TcpClient client = new TcpClient("127.0.0.1", service.Port)) {
				client.Client.Shutdown(SocketShutdown.Send);
				Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
			}
			
			Dictionary<string, object> record = new Dictionary<string, object> { { "version", "2" } };
			session.TxtRecord = record;
			Assert.Same(record, service.TxtRecord);
			
			session.Stop();
			Assert.Empty(BonjourServer.Published("_job1._tcp"));
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", service.Port));
			Assert.False(interrupted.WaitOne(1000));
		}
		
		[Fact]
		public void TheSessionCertificateIsOneSelfSignedRsaCertificateWithItsKey()
		{
			X509Certificate2 certificate = (X509Certificate2) ALSSLProvider.SessionCertificate();
			Assert.Same(certificate, ALSSLProvider.SessionCertificate());
			Assert.True(certificate.HasPrivateKey);
			Assert.Equal(certificate.Subject, certificate.Issuer);
			Assert.Equal(2048, certificate.GetRSAPublicKey().KeySize);
			byte[] data = Encoding.UTF8.GetBytes("signed");
			byte[] signature = certificate.GetRSAPrivateKey().SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
			Assert.True(certificate.GetRSAPublicKey().VerifyData(data, signature, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1));
		}
	}
}
