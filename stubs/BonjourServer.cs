// Stand-in for a Bonjour (DNS-SD) responder. None runs on these machines, and they send nothing
// but loopback traffic, so nothing goes on the network: Publish makes the service findable by a
// peer in the same process through the static look-up Published(type), and nowhere else.
using System.Collections.Generic;
using SMUtilities;

namespace SMBonjour
{
	public class BonjourServer
	{
		static List<BonjourServer> sPublished = new List<BonjourServer>();
		
		public string Type { get; private set; }
		public string Name { get; private set; }
		public int Port { get; private set; }
		public Dictionary<string, object> TxtRecord { get; private set; }
		
		public BonjourServer(string type, Dictionary<string, object> txtRecord)
		{
			Type = type;
			TxtRecord = txtRecord;
		}
		
		/// <summary>
		/// The services of this type published in this process.
		/// </summary>
		public static List<BonjourServer> Published(string type)
		{
			lock (sPublished) {
				return sPublished.FindAll(server => server.Type == type);
			}
		}
		
		public void UpdateTXTRecord(Dictionary<string, object> txtRecord)
		{
			SMLogging.Log("Bonjour: TXT record of {0} updated", Name);
			TxtRecord = txtRecord;
		}
		
		public void Publish(string name, int port)
		{
			SMLogging.Log("Bonjour: publishing {0} ({1}) on port {2}", name, Type, port);
			Name = name;
			Port = port;
			lock (sPublished) {
				sPublished.Add(this);
			}
		}
		
		public void StopPublishing()
		{
			SMLogging.Log("Bonjour: withdrawing {0}", Name);
			lock (sPublished) {
				sPublished.Remove(this);
			}
		}
	}
}
