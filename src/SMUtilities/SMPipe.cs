using System;
using System.Collections.Generic;
using System.Threading;

namespace SMUtilities
{
	/// <summary>
	/// An in-process, thread-safe byte pipe from one writer to one reader. A write never waits.
	/// A read waits until all the bytes it asks for are there, and fails once they can't come:
	/// after Close the reader still gets what is buffered; after _CloseRead it gets nothing.
	/// </summary>
	public class SMPipe
	{
		Queue<byte[]> _chunks = new Queue<byte[]>();
		int _chunkOffset;
		int _buffered;
		bool _writeClosed;
		bool _readClosed;
		
		public bool Write(ref byte[] bytes, int offset, int length)
		{
			lock (_chunks) {
				if (_writeClosed || _readClosed) {
					return false;
				}
				byte[] chunk = new byte[length];
				Buffer.BlockCopy(bytes, offset, chunk, 0, length);
				_chunks.Enqueue(chunk);
				_buffered += length;
				Monitor.PulseAll(_chunks);
			}
			return true;
		}
		
		public bool Read(ref byte[] bytes, int offset, int length)
		{
			lock (_chunks) {
				while (_buffered < length && ! _writeClosed && ! _readClosed) {
					Monitor.Wait(_chunks);
				}
				if (_buffered < length || _readClosed) {
					return false;
				}
				
				int copied = 0;
				while (copied < length) {
					byte[] chunk = _chunks.Peek();
					int count = Math.Min(chunk.Length - _chunkOffset, length - copied);
					Buffer.BlockCopy(chunk, _chunkOffset, bytes, offset + copied, count);
					copied += count;
					_chunkOffset += count;
					if (_chunkOffset == chunk.Length) {
						_chunks.Dequeue();
						_chunkOffset = 0;
					}
				}
				_buffered -= length;
			}
			return true;
		}
		
		public void Close()
		{
			lock (_chunks) {
				_writeClosed = true;
				Monitor.PulseAll(_chunks);
			}
		}
		
		public void _CloseRead()
		{
			lock (_chunks) {
				_readClosed = true;
				_chunks.Clear();
				_chunkOffset = 0;
				_buffered = 0;
				Monitor.PulseAll(_chunks);
			}
		}
	}
}
