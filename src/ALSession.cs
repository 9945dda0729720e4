/*
 * Publishes a TCP service over Bonjour and serves a single peer through it. StartServer builds a
 * TXT record that carries the session certificate's public key in chunks, binds the first free
 * port from 1050 upward, starts an asynchronous accept and publishes the name and port.
 * ClientAccepted wraps the first peer whose ALConnection starts successfully, then stops listening
 * and publishing; a failed start re-arms the accept. Events from the connection and the SSL
 * provider are passed on to this session's observers, and each forwarder throws when nobody is
 * subscribed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using SMUtilities;
using SMBonjour;

namespace AutoLoader
{
	public class ALSession
	{
		public delegate bool ALSessionShouldAcceptPeerCertificatesHandler(ALSession sslProvider, X509Certificate[] localCertificates, X509Certificate[] peerCertificates);
		public event ALSessionShouldAcceptPeerCertificatesHandler ALSessionShouldAcceptPeerCertificatesEvent;
		
		public delegate void ALSessionIsActiveHandler(ALSession session);
		public event ALSessionIsActiveHandler ALSessionIsActiveEvent;
		
		public delegate void ALSessionNewIncomingStreamHandler(ALSession session, ALStream stream);
		public event ALSessionNewIncomingStreamHandler ALSessionNewIncomingStreamEvent;
		
		public delegate void ALSessionStreamClosingHandler(ALSession session, ALStream stream);
		public event ALSessionStreamClosingHandler ALSessionStreamClosingEvent;
		
		public delegate void ALSessionInterruptedHandler(ALSession session);
		public event ALSessionInterruptedHandler ALSessionInterruptedEvent;
		
		string _name;
		string _type;
		Dictionary<string, object> _txtRecord;
		
		BonjourServer _bonjourServer;
		ALConnection _activeConnection;
		ALSSLProvider _securityProvider;
		bool _isServer;
		
		TcpListener _tcpListener;
		int _port;
		
		bool _hasEverBeenConnected;
		bool _running;
		
		public ALSession(string type)
		{
			_type = type;
			// The default name is AL- followed by an eight-digit number from 10000000 to 99999998,
			// since Random.Next excludes its upper bound. Set Name before StartServer to publish a
			// different one.
			_name = string.Format("AL-{0}", new Random().Next(10000000, 99999999));
		}
		
		public string Type { get { return _type; } }
		
		public string Name { 
			get { return _name; } 
			set { _name = value; } 
		}
		
		/// <summary>
		/// Setting this after StartServer pushes the record to the live Bonjour publication at
		/// once. Before then it is only stored, and StartServer replaces it with a generated
		/// record.
		/// </summary>
		public Dictionary<string, object> TxtRecord { 
			get { return _txtRecord; } 
			set { 
				_txtRecord = value;
				if (_bonjourServer != null) {
					_bonjourServer.UpdateTXTRecord(_txtRecord);
				}
			} 
		}
	
		public bool HasEverBeenConnected { get { return _hasEverBeenConnected; } }
		
		public void _JoinOnBigSSLV3BufferReversion()
		{
			if (_securityProvider != null) {
				_securityProvider._JoinOnBigSSLV3BufferReversion();
			}
		}
		
		/// <summary>
		/// Returns false and does nothing if already running; the check and set happen under
		/// lock(this), so two concurrent callers can't both start.
		/// </summary>
		public bool StartServer()
		{
			lock(this) {
				if (! _running) {
					_running = true;
				} else {
					return false;
				}
			}

			SMLogging.LogV("ALSession starting server");
			
			_txtRecord = _GenerateTxtRecord();
			_bonjourServer = new BonjourServer(_type, _txtRecord);
			
			// Create the join port.
			// We need to use a port that is likely to be available, because
			// we're going to publish it via Bonjour, so bind manually to a fixed
			// port if we can.
			_tcpListener = _BindAvailablePortFrom(1050);

			// Accept connections
			_running = true;
			
			// Specify server mode...
			_isServer = true;
			
			_tcpListener.Start();
			// The listener is passed as the async state so ClientAccepted can end the accept and
			// re-arm it on the same listener.
			_tcpListener.BeginAcceptTcpClient(new AsyncCallback(ClientAccepted), _tcpListener);
			// Read from the bound endpoint, so the published port is the one the search found.
			_port = ((IPEndPoint) _tcpListener.LocalEndpoint).Port;
			SMLogging.Log("Obtained port {0}", _port);
			
			// Publish
			_bonjourServer.Publish(_name, _port);
			
			return true;
		}
		
		/// <summary>
		/// Tries ports from startPort to 65535 and returns the first listener that starts, still
		/// started; a port that fails is stopped and skipped. Throws if no port starts.
		/// </summary>
		TcpListener _BindAvailablePortFrom(int startPort)
		{
			TcpListener localListener = null;
			
			for(int port = startPort; port <= 65535; port++) {
				try { 
                    localListener = new TcpListener(IPAddress.Any, port);
					localListener.Start();
				} catch {
					localListener.Stop();
					localListener = null;
					continue;
				}
				
				// found a good port
				break;
			}
			
			if (localListener == null) {
				throw new System.Exception(" Failed to allocate socket ports");
			}
			
			return localListener;
		}
		
		/// <summary>
		/// The public-key chunks are merged over the fixed entries by plain key assignment.
		/// </summary>
		Dictionary<string, object> _GenerateTxtRecord()
		{
			// Don't touch these
			Dictionary<string, object> rc = new Dictionary<string, object> {
				{ "version", "1" },
				{ "pc", "1" },
				{ "os-version", string.Format("{0}", Environment.OSVersion.Version.Major) },
				{ "model", "public.generic-pc" },
				{ "name", Environment.MachineName},
				{ "capabilities", BitConverter.GetBytes((UInt64) 0) },
			};
		
			// Get the public key representation
			byte[] publicKey = ALSSLProvider.SessionCertificate().GetPublicKey();
			Dictionary<string, object> pubKeyDict = _TxtRecordPublicKeyValuesWithData(publicKey);
			
			// Merge it in
			foreach(string key in pubKeyDict.Keys) {
				rc[key] = pubKeyDict[key];
			}
			// Done
			return rc;
		}
		
		/// <summary>
		/// Splits data into chunks of at most 128 bytes under the keys public-key-0, public-key-1
		/// and so on, in order. Example: 270 bytes give 128, 128 and 14 bytes under keys 0 to 2;
		/// empty data gives an empty dictionary.
		/// </summary>
		Dictionary<string, object> _TxtRecordPublicKeyValuesWithData(byte[] data)
		{
			const int chunkCount = 128; // Can't do 256, because size is limited to 255, including the "public-keyn=" requiremnt, which reduce it to 243
			int sentBytes = 0;
			int chunkNumber = 0;
			Dictionary<string, object> rc = new Dictionary<string, object>();
		
			while(sentBytes < data.Length) {
				// How many left to send?
				int bytesToSend = data.Length - sentBytes;
			
				// Send that many, unless there are more than the max chunk size
				int length = (bytesToSend > chunkCount) ? chunkCount : bytesToSend;
				
				// Make the chunk 
				byte[] chunkData = new byte[length];
				Buffer.BlockCopy(data, sentBytes, chunkData, 0, length);
				
				// Record it
				string chunkKey = string.Format("public-key-{0}", chunkNumber);
				rc[chunkKey] = chunkData;
				
				// Update for next iteration
				chunkNumber += 1;
				sentBytes += length;
			}
			
			return rc;
		}

		/// <summary>
		/// Callback for each accept started by StartServer or re-armed after a failed start.
		/// </summary>
		void ClientAccepted(IAsyncResult result)
		{			
			// After Stop this returns without ending the accept, and the catch below also drops
			// exceptions once _running is false.
			if (! _running) {
				// Shortcut out - we're in shutdown.
				return;
			}
			
			try {
				TcpListener listener = (TcpListener) result.AsyncState;
				TcpClient client = listener.EndAcceptTcpClient(result);
				
				// Get IP address
				IPEndPoint remoteEndpoint = (IPEndPoint) client.Client.RemoteEndPoint;
				string remoteHost = string.Format("{0}:{1}", remoteEndpoint.Address, remoteEndpoint.Port);
				SMLogging.Log("TCP client accepted: {0}", remoteHost);
				
				//
				// Build security provider & ALConnection
				//
				_securityProvider = new ALSSLProvider();
				_securityProvider.ALSSLProviderShouldAcceptPeerCertificatesEvent += new ALSSLProvider.ALSSLProviderShouldAcceptPeerCertificatesHandler(session_ALSSLProviderShouldAcceptPeerCertificatesEvent);
				
				ALConnection connection = new ALConnection(client.GetStream(), _securityProvider, _isServer, remoteHost);
				// Observed before it starts, so a stream that arrives at once raises its event
				connection.ALConnectionInterruptedEvent += new ALConnection.ALConnectionInterruptedHandler(session_ALConnectionInterruptedEvent);
				connection.ALConnectionNewIncomingStreamEvent += new ALConnection.ALConnectionNewIncomingStreamHandler(session_ALConnectionNewIncomingStreamEvent);
				connection.ALConnectionStreamClosingEvent += new ALConnection.ALConnectionStreamClosingHandler(session_ALConnectionStreamClosingEvent);
				// A failed start accepts again, so the next peer can connect.
				if (! connection.StartWithTimeout(_hasEverBeenConnected)) {
					SMLogging.Log("ALConnection start failed");
					listener.BeginAcceptTcpClient(new AsyncCallback(ClientAccepted), listener);
					return;
				}

				_activeConnection = connection;
				
				// Stop accepting connections - just one is enough.
				_tcpListener.Stop();
				_tcpListener = null;
				_bonjourServer.StopPublishing();
				
				// Connection is open...
				_hasEverBeenConnected = true;
				
				// Tell the observers
				if (ALSessionIsActiveEvent != null) {
					ALSessionIsActiveEvent(this);
				} else {
					throw new System.Exception("ALSession has no is active observer");
				}
			} catch (System.Exception e) {
				if (_running) {
					SMLogging.Log("*** Exception in ClientAccepted:\n\n{0}", e);
					OnDisconnect();
				}
			}
		}
		
		/// <summary>
		/// Requires an active connection; before a peer is accepted, or after Stop, the field is
		/// null.
		/// </summary>
		public ALStream NewStreamWithName(string name)
		{
			return _activeConnection.NewStreamWithName(name);
		}
		
		public void CloseStream(ALStream stream)
		{
			_activeConnection.CloseStream(stream);
		}
		
		/// <summary>
		/// Clears _running first so a pending accept callback exits. Each resource is checked and
		/// nulled, so repeat calls are harmless.
		/// </summary>
		public void Stop()
		{
			_running = false;
			
			if (_bonjourServer != null) {
				_bonjourServer.StopPublishing ();
				_bonjourServer = null;
			}
			
			if (_tcpListener != null) {
				_tcpListener.Stop ();
				_tcpListener = null;
			}
			
			if (_activeConnection != null) {
				_activeConnection.Destroy ();
				_activeConnection = null;
			}
		}

		void OnDisconnect()
		{
			Stop ();
			
			if (ALSessionInterruptedEvent != null) {
				ALSessionInterruptedEvent(this);
			} else {
				throw new System.Exception("ALSession has no interruption observers");
			}
		}
		
		bool session_ALSSLProviderShouldAcceptPeerCertificatesEvent(AutoLoader.ALSSLProvider sslProvider, X509Certificate[] localCerts, X509Certificate[] peerCerts)
		{
			if (ALSessionShouldAcceptPeerCertificatesEvent != null) {
				return ALSessionShouldAcceptPeerCertificatesEvent(this, localCerts, peerCerts);
			} else {
				throw new System.Exception("ALSession has no cert acceptance observers");
			}
		}
		
		void session_ALConnectionNewIncomingStreamEvent(ALConnection connection, ALStream stream)
		{
			if (ALSessionNewIncomingStreamEvent != null) {
				ALSessionNewIncomingStreamEvent(this, stream);
			} else {
				throw new System.Exception("ALSession has no new stream observers");
			}
		}
		
		void session_ALConnectionStreamClosingEvent(ALConnection connection, ALStream stream)
		{
			if (ALSessionStreamClosingEvent != null) {
				ALSessionStreamClosingEvent(this, stream);
			} else {
				throw new System.Exception("ALSession has no stream closing observers");
			}
		}
		
		/// <summary>
		/// Marks the session as not running but leaves the listener, Bonjour and connection fields
		/// as they are; the connection has already destroyed itself before raising this event.
		/// </summary>
		void session_ALConnectionInterruptedEvent(ALConnection connection)
		{
			SMLogging.Log("ALSession: interrupted");
			_running = false;
			
			if (ALSessionInterruptedEvent != null) {
				ALSessionInterruptedEvent(this);
			} else {
				throw new System.Exception("ALSession has no interruption observers");
			}
		}
	}
}
