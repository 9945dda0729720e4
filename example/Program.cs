/*
 * Runs a session and a client connection to it in one process and passes length-prefixed UTF-8
 * messages between them. Main hooks each side's events before starting that side. It then waits,
 * in turn, on ManualResetEvents that those handlers set: activation, the session's answering
 * stream, both closings and the peer's interruption. Send and Receive frame every message the same
 * way on both sides, and the session's reader thread uses them too, so the two ends agree on the
 * format. Every wait is bounded at ten seconds.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AutoLoader;
using SMBonjour;

// Starts a session, finds it through the Bonjour stand-in, connects to it as its peer, sends each
// command-line argument on a stream the peer opens, has the session answer on a stream of its
// own, closes a stream from each side, and stops.
class Program
{
	static void Main(string[] args)
	{
		// With no arguments, the single message "hello" is sent, so the exchange always carries
		// something.
		if (args.Length == 0) {
			args = new string[] { "hello" };
		}
		ALSession session = new ALSession("_autoloader-example._tcp");
		// Each of these is set from an event handler, so Main can block until that step has
		// happened on the other thread.
		ManualResetEvent active = new ManualResetEvent(false), sessionClosed = new ManualResetEvent(false);
		ManualResetEvent peerClosed = new ManualResetEvent(false), peerInterrupted = new ManualResetEvent(false);
		// Returning true accepts whatever the peer shows; peer[0] expects at least one
		// certificate.
		session.ALSessionShouldAcceptPeerCertificatesEvent += (s, local, peer) => {
			Console.WriteLine("session: peer certificate {0}", peer[0].Subject);
			return true;
		};
		session.ALSessionIsActiveEvent += s => { Console.WriteLine("session: active"); active.Set(); };
		session.ALSessionStreamClosingEvent += (s, stream) => { Console.WriteLine("session: stream {0} closing", stream._StreamID); sessionClosed.Set(); };
		session.ALSessionInterruptedEvent += s => Console.WriteLine("session: interrupted");
		session.ALSessionNewIncomingStreamEvent += (s, stream) => {
			Console.WriteLine("session: new stream {0}", stream._StreamID);
			// Reads block, so the read-and-answer loop runs on a thread of its own instead of
			// inside the handler.
			new Thread(() => {
				// Answers each message on a stream of the session's own
				ALStream answers = session.NewStreamWithName("answers");
				string message;
				// Loops until Receive returns null, after which the answers stream is closed.
				while ((message = Receive(stream)) != null) {
					Console.WriteLine("session received: {0}", message);
					Send(answers, "got " + message);
				}
				session.CloseStream(answers);
			}).Start();
		};
		session.StartServer();
		
		// Indexing [0] needs StartServer to have published a service of this type; an empty list
		// throws.
		BonjourServer service = BonjourServer.Published(session.Type)[0];
		Console.WriteLine("found {0} on port {1}", service.Name, service.Port);
		
		ALSSLProvider security = new ALSSLProvider();
		security.ALSSLProviderShouldAcceptPeerCertificatesEvent += (p, local, peer) => {
			Console.WriteLine("peer: session certificate {0}", peer[0].Subject);
			return true;
		};
		ALConnection connection = new ALConnection(new TcpClient("127.0.0.1", service.Port).GetStream(), security, false, "example peer");
		ALStream incoming = null;
		ManualResetEvent gotStream = new ManualResetEvent(false);
		connection.ALConnectionNewIncomingStreamEvent += (c, stream) => {
			Console.WriteLine("peer: new stream {0}", stream._StreamID);
			incoming = stream;
			gotStream.Set();
		};
		connection.ALConnectionStreamClosingEvent += (c, stream) => { Console.WriteLine("peer: stream {0} closing", stream._StreamID); peerClosed.Set(); };
		connection.ALConnectionInterruptedEvent += c => { Console.WriteLine("peer: interrupted"); peerInterrupted.Set(); };
		// The peer's start and the session's own activation event must both succeed before any
		// stream is opened.
		if (! connection.StartWithTimeout(false) || ! active.WaitOne(10000)) {
			Console.WriteLine("peer: could not connect");
			return;
		}
		
		ALStream outgoing = connection.NewStreamWithName("arguments");
		foreach (string arg in args) {
			Send(outgoing, arg);
		}
		// The session opens its answers stream only once the arguments stream reaches it, so the
		// peer waits for that before reading.
		gotStream.WaitOne(10000);
		// One answer is read for each argument, in the order they were sent.
		for (int i = 0; i < args.Length; i++) {
			Console.WriteLine("peer received: {0}", Receive(incoming));
		}
		
		// The peer closes its stream; the session's reader then ends and closes its own
		connection.CloseStream(outgoing);
		sessionClosed.WaitOne(10000);
		peerClosed.WaitOne(10000);
		
		// Stopping the session ends the connection, which the peer reports as an interruption.
		session.Stop();
		peerInterrupted.WaitOne(10000);
		Console.WriteLine("done");
	}
	
	static void Send(ALStream stream, string message)
	{
		byte[] data = Encoding.UTF8.GetBytes(message);
		// A four-byte native-order length goes first; "hello" gives 5 bytes, so 05 00 00 00 on a
		// little-endian machine, then the five bytes.
		byte[] length = BitConverter.GetBytes(data.Length);
		stream.WriteData(ref length);
		stream.WriteData(ref data);
	}
	
	static string Receive(ALStream stream)
	{
		byte[] length = stream.ReadDataOfLength(4);
		// If the length prefix can't be read, the payload read is skipped and null comes back,
		// ending the reader's loop.
		byte[] data = length == null ? null : stream.ReadDataOfLength(BitConverter.ToInt32(length, 0));
		return data == null ? null : Encoding.UTF8.GetString(data);
	}
}
