/*
 * Tests a session and a client connection talking TLS over loopback: publishing and withdrawal,
 * refusing a peer, streams and their closing in both directions, either side going away, the
 * shared session certificate, and trusted roots held out during a handshake. Pair records every
 * event of both sides into wait handles and blocking collections, and the tests read them through
 * Next with a ten-second timeout. Each test uses its own service type, so a look-up by type finds
 * only that test's session. The thirty roots are added to the user's store once for the class and
 * removed when it is done.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using AutoLoader;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SMBonjour;
using Xunit;

// The big SSLv3 buffer workaround's wait handles are named and its flags static, so every
// provider in one process shares them: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoLoader.Tests
{
	// The user's trusted roots, made large before the first handshake of the run checks them, so
	// every server handshake holds them out until a session ends the workaround.
	public class LargeTrustedRoots : IDisposable
	{
		/// <summary>
		/// Kept so InStore and Dispose deal with exactly the certificates added here.
		/// </summary>
		public List<X509Certificate2> Roots = new List<X509Certificate2>();
		
		public LargeTrustedRoots()
		{
			// One key pair signs all thirty roots; serial numbers alone tell them apart.
			RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
			generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
			AsymmetricCipherKeyPair key = generator.GenerateKeyPair();
			// Each OU part is 63 characters, so ten of them joined by nine commas give a
			// 639-character name, which each root carries as both issuer and subject.
			X509Name name = new X509Name(string.Join(",", Enumerable.Repeat("OU=" + new string('r', 60), 10)));
			X509Store store = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			for (int i = 1; i <= 30; i++) {
				X509V3CertificateGenerator root = new X509V3CertificateGenerator();
				root.SetSerialNumber(BigInteger.ValueOf(i));
				root.SetIssuerDN(name);
				root.SetSubjectDN(name);
				root.SetNotBefore(DateTime.UtcNow.AddDays(-1));
				root.SetNotAfter(DateTime.UtcNow.AddDays(1));
				root.SetPublicKey(key.Public);
				Roots.Add(new X509Certificate2(root.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private)).GetEncoded()));
				// Roots[i - 1] is the root just added, since i starts at 1.
				store.Add(Roots[i - 1]);
			}
			store.Close();
		}
		
		/// <summary>
		/// Counts how many of these roots are in the store now; the workaround test expects 0
		/// during a handshake and 30 otherwise.
		/// </summary>
		public int InStore()
		{
			X509Store store = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadOnly);
			int count = Roots.Count(root => store.Certificates.Contains(root));
			store.Close();
			return count;
		}
		
		public void Dispose()
		{
			X509Store store = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			Roots.ForEach(root => store.Remove(root));
			store.Close();
		}
	}
	
	/// <summary>
	/// The fixture is made once and shared by every test in the class.
	/// </summary>
	public class SessionTests : IClassFixture<LargeTrustedRoots>
	{
		const int Timeout = 10000;
		LargeTrustedRoots _roots;
		
		public SessionTests(LargeTrustedRoots roots)
		{
			_roots = roots;
		}
		
		// A session and its peer, a client ALConnection over TCP on loopback, with every event
		// of both recorded.
		class Pair
		{
			public ALSession Session;
			public ALConnection Peer;
			public ALSSLProvider PeerSecurity;
			/// <summary>
			/// Decides the session's answer to each certificate offer; tests replace it to refuse
			/// or to sample the store mid-handshake.
			/// </summary>
			public Func<bool> Accept = () => true;
			public byte[] OfferedToSession;
			public ManualResetEvent Active = new ManualResetEvent(false);
			public ManualResetEvent SessionInterrupted = new ManualResetEvent(false);
			public ManualResetEvent PeerInterrupted = new ManualResetEvent(false);
			/// <summary>
			/// Blocking collections let a test wait for a stream that an event adds on another
			/// thread.
			/// </summary>
			public BlockingCollection<ALStream> SessionStreams = new BlockingCollection<ALStream>();
			public BlockingCollection<ALStream> PeerStreams = new BlockingCollection<ALStream>();
			public BlockingCollection<ALStream> SessionClosing = new BlockingCollection<ALStream>();
			public BlockingCollection<ALStream> PeerClosing = new BlockingCollection<ALStream>();
			
			public Pair(string type)
			{
				Session = new ALSession(type);
				Session.ALSessionShouldAcceptPeerCertificatesEvent += (s, local, peer) => {
					// Mono disposes of the peer's certificate once the handshake has checked it
					OfferedToSession = Assert.Single(peer).GetRawCertData();
					return Accept();
				};
				Session.ALSessionIsActiveEvent += s => Active.Set();
				Session.ALSessionNewIncomingStreamEvent += (s, stream) => SessionStreams.Add(stream);
				Session.ALSessionStreamClosingEvent += (s, stream) => SessionClosing.Add(stream);
				Session.ALSessionInterruptedEvent += s => SessionInterrupted.Set();
				// StartServer publishes the service whose port Connect looks up.
				Assert.True(Session.StartServer());
			}
			
			public bool Connect()
			{
				PeerSecurity = new ALSSLProvider();
				PeerSecurity.ALSSLProviderShouldAcceptPeerCertificatesEvent += (p, local, peer) => true;
				TcpClient client = new TcpClient("127.0.0.1", BonjourServer.Published(Session.Type)[0].Port);
				Peer = new ALConnection(client.GetStream(), PeerSecurity, false, "test peer");
				Peer.ALConnectionNewIncomingStreamEvent += (c, stream) => PeerStreams.Add(stream);
				Peer.ALConnectionStreamClosingEvent += (c, stream) => PeerClosing.Add(stream);
				Peer.ALConnectionInterruptedEvent += c => PeerInterrupted.Set();
				// The result is returned, not asserted, so a refusal test can expect false.
				return Peer.StartWithTimeout(false);
			}
			
			public static Pair Connected(string type)
			{
				Pair pair = new Pair(type);
				Assert.True(pair.Connect());
				Assert.True(pair.Active.WaitOne(Timeout));
				return pair;
			}
		}
		
		/// <summary>
		/// Fails the test if no stream is recorded within the timeout.
		/// </summary>
		static ALStream Next(BlockingCollection<ALStream> streams)
		{
			ALStream stream;
			Assert.True(streams.TryTake(out stream, Timeout));
			return stream;
		}
		
		static void Write(ALStream stream, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			Assert.True(stream.WriteData(ref bytes));
		}
		
		static string Read(ALStream stream, int length)
		{
			byte[] bytes = stream.ReadDataOfLength(length);
			return bytes == null ? null : Encoding.UTF8.GetString(bytes);
		}
		
		[Fact]
		public void StartServerPublishesTheSessionAndStopWithdrawsIt()
		{
			ALSession session = new ALSession("_job1._tcp");
			ManualResetEvent interrupted = new ManualResetEvent(false);
			session.ALSessionInterruptedEvent += s => interrupted.Set();
			Assert.True(session.StartServer());
			// A session that is already running refuses a second start.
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
			// The public key comes in records "public-key-0", "public-key-1" and so on, up to the
			// first missing index, each at most 128 bytes; a 270-byte key would come as 128, 128
			// and 14 bytes.
			for (int i = 0; service.TxtRecord.ContainsKey("public-key-" + i); i++) {
				byte[] chunk = (byte[]) service.TxtRecord["public-key-" + i];
				Assert.True(chunk.Length <= 128);
				joined.AddRange(chunk);
			}
			Assert.Equal(publicKey, joined.ToArray());
			
			// The port takes a TCP connection; a peer that shows no TLS is closed again
			using (TcpClient client = new TcpClient("127.0.0.1", service.Port)) {
				// Ending the send side without a handshake; a zero-byte read shows the session
				// closed its end.
				client.Client.Shutdown(SocketShutdown.Send);
				Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
			}
			
			Dictionary<string, object> record = new Dictionary<string, object> { { "version", "2" } };
			session.TxtRecord = record;
			// Setting TxtRecord on the session hands the same dictionary to the service.
			Assert.Same(record, service.TxtRecord);
			
			session.Stop();
			Assert.Empty(BonjourServer.Published("_job1._tcp"));
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", service.Port));
			// Stop with no peer ever connected doesn't raise the interrupted event.
			Assert.False(interrupted.WaitOne(1000));
			
			// A stopped session can be started again and is published once more.
			Assert.True(session.StartServer());
			Assert.Single(BonjourServer.Published("_job1._tcp"));
			session.Stop();
		}
		
		[Fact]
		public void ARefusedPeerFailsAndTheNextOneIsAccepted()
		{
			Pair pair = new Pair("_job2._tcp");
			int offers = 0;
			// The first offer gives 1 > 1, false, and the second 2 > 1, true; the first Connect
			// must fail, so the certificate-less client below is expected not to count as an
			// offer.
			pair.Accept = () => ++offers > 1;
			int port = BonjourServer.Published("_job2._tcp")[0].Port;
			
			// A peer that shows no certificate is refused too
			using (TcpClient client = new TcpClient("127.0.0.1", port))
			using (SslStream tls = new SslStream(client.GetStream(), false, (s, certificate, chain, errors) => true)) {
				try {
					tls.AuthenticateAsClient("", null, SslProtocols.Tls12, false);
					tls.Read(new byte[4], 0, 4);
				} catch (Exception) {
					// The session ends the handshake
				}
			}
			// A refusal leaves the session inactive, and the next peer is still taken.
			Assert.False(pair.Connect());
			Assert.False(pair.Active.WaitOne(0));
			Assert.True(pair.Connect());
			Assert.True(pair.Active.WaitOne(Timeout));
			
			// Both providers in this process use the one session certificate, so the peer offers
			// exactly it.
			Assert.Equal(ALSSLProvider.SessionCertificate().GetRawCertData(), pair.OfferedToSession);
			Assert.True(pair.Session.HasEverBeenConnected);
			// Once a peer is accepted, the session withdraws its service and no longer takes
			// connections on the port.
			Assert.Empty(BonjourServer.Published("_job2._tcp"));
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
			pair.Session.Stop();
		}
		
		[Fact]
		public void StreamsFromEitherSideCarryBytesBothWays()
		{
			// The peer writes as soon as it has started, as a peer that doesn't see the session's
			// events does
			Pair pair = new Pair("_job3._tcp");
			Assert.True(pair.Connect());
			// All ASCII, so characters and UTF-8 bytes match: 70003 here plus 6 for "second" is
			// 70009.
			string large = new string('x', 70000) + "end";
			ALStream fromPeer = pair.Peer.NewStreamWithName("from peer");
			Write(fromPeer, large);
			Write(fromPeer, "second");
			// The streams were written before activation; they must still arrive afterwards.
			Assert.True(pair.Active.WaitOne(Timeout));
			ALStream atSession = Next(pair.SessionStreams);
			Assert.Equal(large + "second", Read(atSession, large.Length + 6));
			// The writer counts the 70009 payload bytes plus 16 bytes of overhead, the same 16 the
			// reader reports; the reader's raw count is payload only.
			Assert.True(SpinWait.SpinUntil(() => fromPeer.RawBytesWritten == (ulong) (large.Length + 6 + 16), Timeout));
			Assert.True(SpinWait.SpinUntil(() => atSession.RawBytesRead == (ulong) (large.Length + 6), Timeout));
			Assert.Equal(16UL, atSession.MuxerOverheadBytes);
			Write(atSession, "reply");
			Assert.Equal("reply", Read(fromPeer, 5));
			
			ALStream fromSession = pair.Session.NewStreamWithName("from session");
			Write(fromSession, "hello");
			ALStream atPeer = Next(pair.PeerStreams);
			Assert.Equal("hello", Read(atPeer, 5));
			Write(atPeer, "back");
			Assert.Equal("back", Read(fromSession, 4));
			pair.Session.Stop();
		}
		
		[Fact]
		public void AClosedStreamReachesThePeerAndTheConnectionGoesOn()
		{
			Pair pair = Pair.Connected("_job4._tcp");
			
			ALStream fromPeer = pair.Peer.NewStreamWithName("closed by the peer");
			Write(fromPeer, "last");
			pair.Peer.CloseStream(fromPeer);
			ALStream atSession = Next(pair.SessionStreams);
			// The closing event may come before the data is read; the bytes stay readable, then a
			// further read gives null.
			Assert.Same(atSession, Next(pair.SessionClosing));
			Assert.Equal("last", Read(atSession, 4));
			Assert.Null(atSession.ReadDataOfLength(1));
			
			ALStream fromSession = pair.Session.NewStreamWithName("closed by the session");
			Write(fromSession, "x");
			ALStream atPeer = Next(pair.PeerStreams);
			pair.Session.CloseStream(fromSession);
			Assert.Same(atPeer, Next(pair.PeerClosing));
			
			ALStream next = pair.Peer.NewStreamWithName("after");
			Write(next, "still on");
			Assert.Equal("still on", Read(Next(pair.SessionStreams), 8));
			Assert.False(pair.SessionInterrupted.WaitOne(0));
			Assert.False(pair.PeerInterrupted.WaitOne(0));
			// Each closed stream gave exactly one closing event, with none left over.
			Assert.Equal(0, pair.SessionClosing.Count + pair.PeerClosing.Count);
			pair.Session.Stop();
		}
		
		[Fact]
		public void EitherSideGoingAwayInterruptsTheOther()
		{
			Pair destroyed = Pair.Connected("_job6a._tcp");
			destroyed.Peer.Destroy();
			Assert.True(destroyed.SessionInterrupted.WaitOne(Timeout));
			// Destroying the peer interrupts the session without closing events, as no stream was
			// open.
			Assert.Empty(destroyed.SessionClosing);
			destroyed.Session.Stop();
			
			// A peer that ends its TLS cleanly: the session reads the end of the stream, and is
			// interrupted before the peer's next ping, 3 s after it started, fails and closes it
			Pair shutDown = Pair.Connected("_job6c._tcp");
			((SslStream) shutDown.PeerSecurity._Stream()).ShutdownAsync().Wait();
			// One second is well under the 3 s before the peer's ping, so the interruption comes
			// from the end of the stream.
			Assert.True(shutDown.SessionInterrupted.WaitOne(1000));
			shutDown.Peer.Destroy();
			shutDown.Session.Stop();
			
			Pair stopped = Pair.Connected("_job6b._tcp");
			stopped.Session.Stop();
			Assert.True(stopped.PeerInterrupted.WaitOne(Timeout));
			// Stopping the session interrupts the peer but not the session itself.
			Assert.False(stopped.SessionInterrupted.WaitOne(0));
		}
		
		[Fact]
		public void TheSessionCertificateIsOneSelfSignedRsaCertificateWithItsKey()
		{
			X509Certificate2 certificate = (X509Certificate2) ALSSLProvider.SessionCertificate();
			// The certificate is made once and the same instance returned after that.
			Assert.Same(certificate, ALSSLProvider.SessionCertificate());
			Assert.True(certificate.HasPrivateKey);
			Assert.Equal(certificate.Subject, certificate.Issuer);
			Assert.Equal(2048, certificate.GetRSAPublicKey().KeySize);
			byte[] data = Encoding.UTF8.GetBytes("signed");
			// Signing with the private key and verifying with the public key shows the two belong
			// together.
			byte[] signature = certificate.GetRSAPrivateKey().SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
			Assert.True(certificate.GetRSAPublicKey().VerifyData(data, signature, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1));
		}

		
		[Fact]
		public void LargeTrustedRootsAreHeldOutDuringAHandshakeUntilTheWorkaroundEnds()
		{
			int inStoreDuringHandshake = -1;
			Pair pair = new Pair("_job9a._tcp");
			// -1 marks "not sampled"; the handler records the count mid-handshake, and ">= 0" is
			// always true, so the peer is accepted.
			pair.Accept = () => (inStoreDuringHandshake = _roots.InStore()) >= 0;
			Assert.True(pair.Connect());
			Assert.True(pair.Active.WaitOne(Timeout));
			// None of the roots was in the store during the handshake, and all thirty are back
			// after it.
			Assert.Equal(0, inStoreDuringHandshake);
			Assert.Equal(30, _roots.InStore());
			
			// Once the first session has ended the workaround, the next handshake sees all thirty
			// roots in the store.
			pair.Session._JoinOnBigSSLV3BufferReversion();
			Pair next = new Pair("_job9b._tcp");
			next.Accept = () => (inStoreDuringHandshake = _roots.InStore()) >= 0;
			Assert.True(next.Connect());
			Assert.Equal(30, inStoreDuringHandshake);
			pair.Session.Stop();
			next.Session.Stop();
		}
	}
}
