/*
 * Holds one logical stream as a pair of SMPipes: callers read incoming data from the up pipe and
 * write length-prefixed data to the down pipe. Traffic counters grow only through the underscore
 * methods.
 */
using System;
using System.IO;
using System.Security.Principal;
using SMUtilities;
using SMNativeUtils;

namespace AutoLoader
{
	public class ALStream
	{
		SMPipe _upStream;
		SMPipe _downStream;
		uint _streamID;
		string _name;
		ALStreamMode _mode;
		ulong _rawBytesWritten;
		ulong _rawBytesRead;
		ulong _muxerOverheadBytes;
		
		public ALStream(uint streamID, string name)
		{
			_streamID = streamID;
			_name = name;
			_upStream = new SMPipe();
			_downStream = new SMPipe();
			
			if (_name == null) {
				_name = "Unnamed stream";
			}
			
			_mode = ALStreamMode.ALStreamModeIndirect;
		}
		
		public ALStreamMode Mode { 
			get { return _mode; }
			set { _mode = value; }
		}
		
		/// <summary>
		/// Returns a new array of length bytes, or null when the pipe read fails or throws; the
		/// control flush loop treats null as the end of the stream.
		/// </summary>
		public byte[] ReadDataOfLength(int length)
		{
			byte[] bytes = new byte[length];
			try {
				if (! _upStream.Read(ref bytes, 0, length)) {
					throw new IOException(string.Format("Failed to read from pipe: {0}: {1}", this, SMNativeUtilities.GetLastError()));
				}
			} catch (System.Exception e) {
				SMLogging.Log("Exception in ReadDataOfLength {0}: {1}", _streamID, e);
				return null;
			}
			return bytes;
		}
		
		public bool WriteData(ref byte[] bytes)
		{
			return WriteData(ref bytes, 0, bytes.Length);
		}
		
		/// <summary>
		/// Writes a four-byte length header in this machine's byte order, then the slice, so a
		/// four-byte payload puts eight bytes into the pipe. Returns false instead of throwing on
		/// any failure.
		/// </summary>
		public bool WriteData(ref byte[] bytes, int offset, int length)
		{
			bool rc = true;
			
			try {
				// Write header, then data
				
				byte[] header = BitConverter.GetBytes((UInt32) length);
				if (! _downStream.Write(ref header, 0, header.Length)) {
					throw new IOException(string.Format("Failed to write header to pipe: {0}: {1}", this, SMNativeUtilities.GetLastError()));
				}
				
				if (! _downStream.Write(ref bytes, offset, length)) {
					throw new IOException(string.Format("Failed to write header to pipe: {0}: {1}", this, SMNativeUtilities.GetLastError()));
				}
			} catch (System.Exception e) {
				SMLogging.Log("Exception in WriteData {0}: {1}", _streamID, e);
				rc = false;
			}
			
			return rc;
		}
		
		public SMPipe _UpStream { get { return _upStream; } }
		public SMPipe _DownStream { get { return _downStream; } }
		public uint _StreamID { get { return _streamID; } }

		// Traffic stats
		public ulong RawBytesWritten { get { return _rawBytesWritten; } }
		public void _AddRawBytesWritten(ulong rawBytesWritten) { _rawBytesWritten += rawBytesWritten; }
		public ulong RawBytesRead { get { return _rawBytesRead; } }
		public void _AddRawBytesRead(ulong rawBytesRead) { _rawBytesRead += rawBytesRead; }
		
		public ulong MuxerOverheadBytes { get { return _muxerOverheadBytes; } }
		public void _AddMuxerOverheadBytes(ulong muxerOverhead) { _muxerOverheadBytes += muxerOverhead; }
	}
}
