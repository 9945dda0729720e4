/*
 * Passes bytes straight through to a caller-supplied stream without any handshake or encryption.
 * InitializeSecurityOnStream must store that stream before ReadData or WriteData is called, and
 * any exception from the stream becomes a false return.
 */
using System;
using System.IO;
using SMUtilities;

namespace AutoLoader
{
	class ALNoSecurityProvider : ISecurityProvider
	{
		private Stream _stream;
		
		// Read and write methods

		public override bool ReadData (ref byte[] bytes, int length)
		{
			int bytesRead = 0;
			
			try
			{
				// Read may return fewer bytes than asked, so it loops; for length 10, reads of 6
				// then 4 finish the buffer.
				while (bytesRead < length)
				{
					int lastRead = _stream.Read (bytes, bytesRead, length-bytesRead);

					// Zero means the stream ended before length bytes arrived.
					if (lastRead <= 0)
					{
						SMLogging.Log ("ReadData failed prematurely ({0}/{1})", bytesRead, length);
						return false;
					}
					
					bytesRead += lastRead;
				}
			}
			catch (Exception e)
			{
				SMLogging.Log ("ReadData exception: {0}: {1}", length, e);
				return false;
			}
			
			return bytesRead == length;
		}
		
		public override bool WriteData (ref byte[] bytes)
		{
			return WriteData (ref bytes, bytes.Length);
		}
		
		public override bool WriteData (ref byte[] bytes, int length)
		{
			try
			{
				_stream.Write (bytes, 0, length);
			}
			catch (Exception e)
			{
				SMLogging.Log ("WriteData exception: {0}: {1}", bytes.Length, e);
				return false;
			}
			return true;
		}
				
		// Security provider

		public override bool InitializeSecurityOnStream (Stream stream, ALSecurityRole role)
		{
			// The role is ignored and nothing is exchanged with the peer.
			_stream = stream;	
			return true;
		}
		
		public override Stream _Stream ()
		{
			return _stream;
		}
	}
}
