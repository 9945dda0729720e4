using System.Text;
using Claunia.PropertyList;

namespace SMUtilities
{
	/// <summary>
	/// Writes plain .NET objects as a property list: binary, or XML.
	/// </summary>
	public static class PListSerialization
	{
		public static byte[] SerializeToBytes(object root, bool binary)
		{
			NSObject plist = NSObject.Wrap(root);
			return binary ? BinaryPropertyListWriter.WriteToArray(plist) : Encoding.UTF8.GetBytes(plist.ToXmlPropertyList());
		}
	}
	
	/// <summary>
	/// Reads a binary or XML property list back into plain .NET objects.
	/// </summary>
	public static class PListDeserialization
	{
		public static object Deserialize(byte[] data)
		{
			return PropertyListParser.Parse(data).ToObject();
		}
	}
}
