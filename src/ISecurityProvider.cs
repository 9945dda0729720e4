/*
 * Abstract contract for a security layer: it is set up on a stream in a given role, then reads and
 * writes raw byte buffers.
 */
using System.IO;

namespace AutoLoader
{
	public abstract class ISecurityProvider
	{
		public abstract bool InitializeSecurityOnStream(Stream thing, ALSecurityRole role);
		public abstract bool ReadData(ref byte[] bytes, int length);
		public abstract bool WriteData(ref byte[] bytes);
		public abstract bool WriteData(ref byte[] bytes, int length);
		
		public abstract Stream _Stream();
	}
}
