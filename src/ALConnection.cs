/*
 * Runs one end of a multiplexed link over a transport stream. StartWithTimeout secures the stream
 * through the security provider, swaps a four-byte word and a length-prefixed serialized map with
 * the peer, then starts an ALStreamMuxer whose events it passes on to its own observers. A control
 * stream carries a fixed four-byte value every three seconds; the client opens it, and the server
 * takes the first incoming stream as control. One thread writes that value, one reads it back and
 * stamps _lastTickle, and one tears the link down after 120 seconds without it. Destroy clears
 * _controlStream, which ends these loops, and _hasDisconnected under lock(this) limits the
 * interruption event to one raise.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;
using System.IO;
using System.Timers;
using System.Threading;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using SMUtilities;

namespace AutoLoader
{
	public class ALConnection
	{
		public delegate void ALConnectionNewIncomingStreamHandler(ALConnection connection, ALStream stream);
		/// <summary>
		/// Raised for each incoming stream after the control stream; the muxer handler throws when
		/// this has no subscriber, so attach it before StartWithTimeout.
		/// </summary>
		public event ALConnectionNewIncomingStreamHandler ALConnectionNewIncomingStreamEvent;
		
		public delegate void ALConnectionStreamClosingHandler(ALConnection connection, ALStream stream);
		public event ALConnectionStreamClosingHandler ALConnectionStreamClosingEvent;
		
		public delegate void ALConnectionInterruptedHandler(ALConnection connection);
		public event ALConnectionInterruptedHandler ALConnectionInterruptedEvent;
		
		/// <summary>
		/// Chooses the side of each handshake step and the security role; the server writes first,
		/// the client reads first.
		/// </summary>
		bool _isServer;
		ISecurityProvider _securityProvider;
		ALStreamMuxer _muxer;
		
		Stream _connectionStream; // Defines connection transport
		string _logDescription;
		
		/// <summary>
		/// Null until the control stream is set up, and null again after Destroy; the tickle and
		/// monitor loops run only while it is non-null.
		/// </summary>
		ALStream _controlStream;
		
		/// <summary>
		/// Set once under lock(this) by whichever of the timeout monitor and the muxer interruption
		/// handler gets there first.
		/// </summary>
		bool _hasDisconnected;
		/// <summary>
		/// Written by the flush thread and read by the monitor thread to measure the silence since
		/// the last control value.
		/// </summary>
		DateTime _lastTickle;
		bool _isSampling;
		double _sample;
		
		System.Timers.Timer _tickleTimer;
		/// <summary>
		/// Built from sTickleMask by the first tickle loop that finds it null, then reused for
		/// every write.
		/// </summary>
		static byte[] sTickleBytes;
		static uint sTickleMask = 0xB1AB1A;
		
		public ALConnection(Stream stream, ISecurityProvider securityProvider, bool asServer, string logDescription)
		{
			_connectionStream = stream;
			_securityProvider = securityProvider;
			_isServer = asServer;
			_logDescription = logDescription;
		}
		
		/// <summary>
		/// Each step runs only if the one before it succeeded, and every failure closes the
		/// transport and returns false, so the stream cannot be reused. The muxer's handlers are
		/// attached before StartAsMaster so that a stream arriving at once is routed.
		/// </summary>
		public bool StartWithTimeout(bool timeout)
		{
			SMLogging.Log("ALConnection: starting");
			if (! _securityProvider.InitializeSecurityOnStream(_connectionStream, _isServer ? ALSecurityRole.ALSecurityRoleServer : ALSecurityRole.ALSecurityRoleClient)) {
				SMLogging.Log("Security provider {0} did not initialize", _securityProvider);
				_connectionStream.Close();
				return false;
			}
			
			if (! _DoConnectionInitialization(_connectionStream, _isServer)) {
				SMLogging.Log("Connection initialization failed");
				_connectionStream.Close();
				return false;
			}
			
			_muxer = new ALStreamMuxer(_securityProvider);
			_muxer.ALStreamMuxerNewIncomingStreamEvent += new ALStreamMuxer.ALStreamMuxerNewIncomingStreamHandler(connection_ALStreamMuxerNewIncomingStreamEvent);
			_muxer.ALStreamMuxerStreamClosingEvent += new ALStreamMuxer.ALStreamMuxerStreamClosingHandler(connection_ALStreamMuxerStreamClosingEvent);
			_muxer.ALStreamMuxerInterruptedEvent += new ALStreamMuxer.ALStreamMuxerInterruptedHandler(connection_ALStreamMuxerInterruptedEvent);
			if (! _muxer.StartAsMaster(_isServer)) {
				SMLogging.Log("Muxer did not initialize");
				_connectionStream.Close();
				return false;
			}
			
			// A client opens the control stream itself; its first ping must reach the server
			// before any other stream's data, or the server takes that stream for control.
			if (! _isServer) {
				ALStream controlStream = _muxer.NewStreamWithName("Control");
				_InitializeControlStream(controlStream);
				// The wait also ends if Destroy clears _controlStream in the meantime.
				while (controlStream.RawBytesWritten == 0 && _controlStream != null) {
					Thread.Sleep(1);
				}
			}
			
			return true;
		}
		
		void connection_ALStreamMuxerNewIncomingStreamEvent(ALStreamMuxer muxer, ALStream stream) {
			SMLogging.LogV("ALConnection: new stream: {0}", stream._StreamID);
			
			// On a server the first incoming stream becomes the control stream. A client opened its
			// own control stream as it started, so it throws on an incoming stream before that.
			if (_controlStream == null) {
				// Expect an incoming control stream, but only as server
				if (! _isServer) {
					throw new System.Exception("Incoming stream without control");
				}
				_controlStream = stream;
				_InitializeControlStream(_controlStream);
			} else {
				// Route to observers
				if (ALConnectionNewIncomingStreamEvent != null) {
					// An exception thrown by an observer, or the one for a missing observer, goes
					// back to the code that raised the muxer event.
					ALConnectionNewIncomingStreamEvent(this, stream);
				} else {
					throw new System.Exception("ALConnection has no new stream observer");
				}
			}
		}		
		
		/// <summary>
		/// Starts three background threads and hands each the stream. _lastTickle is reset first;
		/// otherwise the monitor would measure from its default value and time out at its first
		/// check.
		/// </summary>
		void _InitializeControlStream(ALStream controlStream)
		{
			SMLogging.Log("Initializing control stream: {0}", controlStream);
			_controlStream = controlStream;
			_lastTickle = DateTime.Now;
			Thread tickleThread = new Thread(new ParameterizedThreadStart(_Tickle));
			tickleThread.Name = string.Format("Tickle-{0}", this);
			tickleThread.Start(controlStream);
			
			Thread flushThread = new Thread(new ParameterizedThreadStart(_FlushControl));
			flushThread.Name = string.Format("FlushControl-{0}", this);
			flushThread.Start(controlStream);
			
			Thread monitorThread = new Thread(new ParameterizedThreadStart(_MonitorControl));
			monitorThread.Name = string.Format("MonitorControl-{0}", this);
			monitorThread.Start(controlStream);
		}
		
		/// <summary>
		/// Writes the four-byte value about every three seconds. ALStream.WriteData adds a
		/// four-byte length header, so each tickle puts eight bytes into the pipe.
		/// </summary>
		void _Tickle(object theObject)
		{
			while (_controlStream != null) {
				if (sTickleBytes == null) {
					sTickleBytes = BitConverter.GetBytes(sTickleMask);
				}
				// Exceptions are swallowed and the loop tests _controlStream again, so the loop
				// ends once Destroy has cleared the field.
				try {
					if (_controlStream.WriteData(ref sTickleBytes)) {
						SMLogging.LogV("sent _ping: 0x{0:X}", sTickleMask);
						Thread.Sleep(3000);
					} else {
						SMLogging.Log("tickle failed!");
						// Unless Destroy closed it, the link is gone: tell the observers, once
						if (_controlStream != null) {
							connection_ALStreamMuxerInterruptedEvent(_muxer);
						}
						break;
					}
				} catch  {
					// We might be destroyed out from under below us, no worries.
				}
			}
			SMLogging.Log("_Tickle exiting");
		}
		
		/// <summary>
		/// Reads four bytes at a time from the stream's up pipe. A null read or any value other
		/// than sTickleMask ends the thread, and each match refreshes _lastTickle.
		/// </summary>
		void _FlushControl(object theObject)
		{
			byte[] tickleBytes;
			uint value;
			do {
				tickleBytes = ((ALStream) theObject).ReadDataOfLength(4);
				if (tickleBytes == null) {
					break;
				}
				
				value = BitConverter.ToUInt32(tickleBytes, 0);
				if (value != sTickleMask) {
					break;
				}
				
				SMLogging.LogV("flushed {0:X}...", value);
				_lastTickle = DateTime.Now;
			} while (true);
			SMLogging.Log("_flushControl exiting");
		}
		
		/// <summary>
		/// Wakes every three seconds. When _isSampling is false and more than 120 seconds have
		/// passed since _lastTickle, it destroys the connection and raises the interruption event.
		/// Example: with the last value at t=0, checks run at 3, 6 and so on, and the first check
		/// after 120 seconds fires, at about t=123.
		/// </summary>
		void _MonitorControl(object theObject)
		{
			while (_controlStream != null) {
				Thread.Sleep(3000);
				if (! _isSampling) {
					double delay = (DateTime.Now - _lastTickle).TotalSeconds;
					if (delay > 120.0) {
						// Same lock and flag as the muxer interruption handler, so only one of the
						// two destroys and notifies.
						lock (this) {
							if (! _hasDisconnected) {
								_hasDisconnected = true;
								SMLogging.Log("{0} timed out after {1} seconds", this, delay);
								Destroy();
								if (ALConnectionInterruptedEvent != null) {
									ALConnectionInterruptedEvent(this);
								} else {
									throw new System.Exception("ALConnection has no interruption observers");
								}
							}
						}
						// Leaves even when the other path already disconnected, since the
						// connection is gone either way.
						break;
					}
				}
			}
			SMLogging.Log("{0}: _monitorControl exiting...", this);
		}
		
		
		void _DoServerSampleOnStream(ALStream stream)
		{
			throw new System.Exception("Not implemented");
		}
		
		void connection_ALStreamMuxerStreamClosingEvent(ALStreamMuxer muxer, ALStream stream) {
			SMLogging.LogV("ALConnection: stream closing: {0}", stream._StreamID);
			
			if (ALConnectionStreamClosingEvent != null) {
				ALConnectionStreamClosingEvent(this, stream);
			} else {
				throw new System.Exception("ALConnection has no stream closing observer");
			}
		}
		
		/// <summary>
		/// Destroy runs before observers are told, so they see a connection already torn down. A
		/// repeat call finds _hasDisconnected set and does nothing.
		/// </summary>
		void connection_ALStreamMuxerInterruptedEvent(ALStreamMuxer muxer) {
			SMLogging.Log("ALConnection: muxer interrupted");
			lock (this) {
				if (! _hasDisconnected) {
					_hasDisconnected = true;
					Destroy();
					
					if (ALConnectionInterruptedEvent != null) {
						ALConnectionInterruptedEvent(this);
					} else {
						throw new System.Exception("ALConnection has no interruption observers");
					}
				}
			}
		}
		
		/// <summary>
		/// Both sides run the same two exchanges in mirrored order, the server writing then reading
		/// and the client reading then writing, so neither blocks waiting for the other. The first
		/// exchange is a four-byte word, zero from this side. The second is an eight-byte length
		/// followed by a serialized empty map. Any failed write or short read returns false. The
		/// remote map is only deserialized and logged.
		/// </summary>
		bool _DoConnectionInitialization(Stream stream, bool isServer)
		{
			SMLogging.LogV("ALConnection: initialization");
			
			// Handshake
			uint word1 = 0;
			byte[] data1 = BitConverter.GetBytes(word1);
			byte[] word2 = new byte[4];
			
			if (_isServer) {
				try {
					_connectionStream.Write(data1, 0, data1.Length);
				} catch {
					return false;
				}
				
				int rc = 0;
				// Read may return fewer bytes than asked, so this loops until all four arrive; a
				// result of zero or less means the peer closed.
				while (rc < word2.Length) {
					int rc2 = _connectionStream.Read(word2, rc, word2.Length - rc);
					if (rc2 <= 0) {
						return false;
					}
					rc += rc2;
				}
			} else {
                int rc = 0;
				while (rc < word2.Length) {
                    int rc2 = _connectionStream.Read(word2, rc, word2.Length - rc);
					if (rc2 <= 0) {
						return false;
					}
					rc += rc2;
				}
				try {
					_connectionStream.Write(data1, 0, data1.Length);
				} catch {
					return false;
				}
			}
			SMLogging.Log("remote interface type {0}", BitConverter.ToUInt32(word2, 0));
			
			// First, build an empty map
			Dictionary<string, object> localInterfaceMap = new Dictionary<string, object>();
				
			// Serialize
			byte[] localInterfaceMapData = PListSerialization.SerializeToBytes(localInterfaceMap, false);
				
			// Send length of map
			UInt64 mapLength = (UInt64) localInterfaceMapData.Length;
			byte[] mapLengthData = BitConverter.GetBytes(mapLength);
			byte[] rawLength = new byte[8];
			
			byte[] remoteInterfaceMapData = null;
			UInt64 lengthOfData = 0;
			
			if (_isServer) {
				try {
					_connectionStream.Write(mapLengthData, 0, mapLengthData.Length);
				} catch {
					return false;
				}
				
				try {
					_connectionStream.Write(localInterfaceMapData, 0, localInterfaceMapData.Length);
				} catch {
					return false;
				}
				
				int rc = 0;
				while (rc < rawLength.Length) {
					int rc2 = _connectionStream.Read(rawLength, rc, rawLength.Length - rc);
					if (rc2 <= 0) {
						return false;
					}
					rc += rc2;
				}
				
				// The eight length bytes are decoded in this machine's byte order, the same order
				// BitConverter used to encode the local length.
				lengthOfData = BitConverter.ToUInt64(rawLength, 0);
				remoteInterfaceMapData = _ReadRemoteData(lengthOfData);
				if (remoteInterfaceMapData == null) {
					return false;
				}
				
			} else {
                int rc = 0;
				while (rc < rawLength.Length) {
                    int rc2 = _connectionStream.Read(rawLength, rc, rawLength.Length - rc);
					if (rc2 <= 0) {
						return false;
					}
					rc += rc2;
				}
				
				lengthOfData = BitConverter.ToUInt64(rawLength, 0);
				remoteInterfaceMapData = _ReadRemoteData(lengthOfData);
				if (remoteInterfaceMapData == null) {
					return false;
				}
				
				try {
					_connectionStream.Write(mapLengthData, 0, mapLengthData.Length);
				} catch {
					return false;
				}
				
				try {
					_connectionStream.Write(localInterfaceMapData, 0, localInterfaceMapData.Length);
				} catch {
					return false;
				}
			}
			
			object remoteInterfaceMap = PListDeserialization.Deserialize(remoteInterfaceMapData);
			SMLogging.Log("Remote interface map: {0}", remoteInterfaceMap);
			
			return true;
		}
		
		/// <summary>
		/// Returns exactly length bytes, or null if length exceeds int.MaxValue or the stream ends
		/// early. Reads at most 4096 bytes per call; for a length of 10000 with full reads, that is
		/// 4096, 4096, then 1808. A length of zero returns an empty array without reading.
		/// </summary>
		byte[] _ReadRemoteData(UInt64 length)
		{
			// Grow the buffer only as data actually arrives
			if (length > (UInt64) int.MaxValue) {
				return null;
			}
			MemoryStream received = new MemoryStream();
			byte[] buffer = new byte[4096];
			UInt64 remaining = length;
			while (remaining > 0) {
				int count = (int) Math.Min((UInt64) buffer.Length, remaining);
				int rc2 = _connectionStream.Read(buffer, 0, count);
				if (rc2 <= 0) {
					return null;
				}
				received.Write(buffer, 0, rc2);
				remaining -= (UInt64) rc2;
			}
			return received.ToArray();
		}
		
		
		/// <summary>
		/// Needs the muxer created by a successful StartWithTimeout; after Destroy the field is
		/// null.
		/// </summary>
		public ALStream NewStreamWithName(string name)
		{
			return _muxer.NewStreamWithName(name);
		}
		
		public void CloseStream(ALStream stream)
		{
			_muxer.RemoveStream(stream);
			
		}
		
		public void DoSample()
		{
		}
		
		public double Sample()
		{
			return _sample;
		}
		
		/// <summary>
		/// Safe to call again: each resource is checked for null and cleared after release.
		/// _controlStream is cleared first so the tickle and monitor loops stop at their next
		/// check.
		/// </summary>
		public void Destroy()
		{
			SMLogging.Log("{0}: destroying", this);
			ALStream controlStream = _controlStream;
			_controlStream = null;
			
			if (_tickleTimer != null) {
				_tickleTimer.Enabled = false;
				_tickleTimer = null;
			}
			
			// Handlers are detached before the muxer is torn down, so its shutdown can't raise
			// events back into this connection; it is torn down before the pipes and the stream
			// close, so no stream's service thread sends a close to the peer.
			if (_muxer != null) {
				_muxer.ALStreamMuxerInterruptedEvent -= new ALStreamMuxer.ALStreamMuxerInterruptedHandler(connection_ALStreamMuxerInterruptedEvent);
				_muxer.ALStreamMuxerNewIncomingStreamEvent -= new ALStreamMuxer.ALStreamMuxerNewIncomingStreamHandler(connection_ALStreamMuxerNewIncomingStreamEvent);
				_muxer.ALStreamMuxerStreamClosingEvent -= new ALStreamMuxer.ALStreamMuxerStreamClosingHandler(connection_ALStreamMuxerStreamClosingEvent);
				_muxer._SelfDestruct();
				_muxer = null;
			}
			
			// Closes both control pipes through the local copy taken before the field was cleared.
			if (controlStream != null) {
				controlStream._DownStream.Close();
				controlStream._UpStream.Close();
			}
			
			if (_connectionStream != null) {
				_connectionStream.Close();
				_connectionStream = null;
			}
		}
	}
}
