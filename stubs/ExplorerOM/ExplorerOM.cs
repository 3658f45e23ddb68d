// Stand-in for BizTalk Server's ExplorerOM (Microsoft.BizTalk.ExplorerOM), with only the members
// that BTSUtilities calls. BizTalk Server is not rebuilt: the catalog is a plain text file, named by
// ConnectionString, one receive location a line: port/location=True or port/location=False
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.BizTalk.ExplorerOM
{
	public class BtsCatalogExplorer
	{
		private string connectionString;
		private readonly object FileLock = new object();

		public NamedCollection<ReceivePort> ReceivePorts;

		// Setting the connection string reads the catalog file
		public string ConnectionString
		{
			get
			{
				return connectionString;
			}
			set
			{
				connectionString = value;
				DiscardChanges();
			}
		}

		// Writes the whole catalog back to its file
		public void SaveChanges()
		{
			lock (FileLock)
			{
				List<string> lines = new List<string>();
				foreach (KeyValuePair<string, ReceivePort> port in ReceivePorts.Items)
					foreach (KeyValuePair<string, ReceiveLocation> location in port.Value.ReceiveLocations.Items)
						lines.Add(port.Key + "/" + location.Key + "=" + location.Value.Enable);
				File.WriteAllLines(connectionString, lines);
			}
		}

		// Reads the catalog again from its file
		public void DiscardChanges()
		{
			lock (FileLock)
			{
				NamedCollection<ReceivePort> ports = new NamedCollection<ReceivePort>();
				foreach (string line in File.ReadAllLines(connectionString))
				{
					string[] parts = line.Split('/', '=');
					if (ports[parts[0]] == null)
						ports.Items[parts[0]] = new ReceivePort();
					ports[parts[0]].ReceiveLocations.Items[parts[1]] = new ReceiveLocation { Enable = Convert.ToBoolean(parts[2]) };
				}
				ReceivePorts = ports;
			}
		}
	}

	public class ReceivePort
	{
		public NamedCollection<ReceiveLocation> ReceiveLocations = new NamedCollection<ReceiveLocation>();
	}

	public class ReceiveLocation
	{
		public bool Enable;
	}

	// Returns null for a name that the catalog does not hold
	public class NamedCollection<T> where T : class
	{
		internal readonly Dictionary<string, T> Items = new Dictionary<string, T>();

		public T this[string name]
		{
			get
			{
				T item;
				Items.TryGetValue(name, out item);
				return item;
			}
		}
	}
}
