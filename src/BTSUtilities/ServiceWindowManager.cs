using System;
using System.Collections;
using System.Xml;
using System.Diagnostics;
using Microsoft.BizTalk.ExplorerOM;

namespace Nordetra.BTSUtilities
{
	/// <summary>
	/// Reads the config once and keeps only the locations whose conditions load. All of them share
	/// one catalog explorer.
	/// </summary>
	public class ServiceWindowManager
	{
		private ArrayList arrLocations = new ArrayList();
		private BtsCatalogExplorer BTSConfig = new BtsCatalogExplorer();

		/// <summary>
		/// This is static on ReceiveLocation, so it is one switch for every manager in the process.
		/// </summary>
		public bool LoggingEnabled
		{
			get
			{
				return ReceiveLocation.LoggingEnabled;
			}
			set
			{
				ReceiveLocation.LoggingEnabled = value;
			}
		}

		/// <summary>
		/// Only active="false", in any case, skips an entry. Every active entry needs port, name,
		/// interval and duration attributes (ms, parsed in the current culture), or this throws. A
		/// condition is used only when all three of its attributes are present.
		/// </summary>
		public ServiceWindowManager(string config)
		{
			// Each new manager turns logging back on for all managers. Set it false after
			// construction to silence them.
			this.LoggingEnabled = true;
			XmlDocument objConfigFile = new XmlDocument();

			// Load the config file
			try
			{
				objConfigFile.Load(config);
			}
			catch(Exception e)
			{
				throw new Exception("Unable to load config file. Error: " + e.Message);
			}

			EventLog.WriteEntry("BTSServiceWindows", "ServiceWindowManager loading config file " + config);

			// Connect to the BizTalk Explore OM/Management database
			try
			{
				// A missing ServiceWindows element or connection attribute also ends here,
				// reported as a connection failure.
				BTSConfig.ConnectionString=objConfigFile.GetElementsByTagName("ServiceWindows")[0].Attributes["connection"].Value;
			}
			catch(Exception e)
			{
				throw new Exception("Unable to connect to BizTalk management database. Error: " + e.Message);
			}

			// Locate all the reiceive locations in the config file
			XmlNodeList nodeRLoc = objConfigFile.GetElementsByTagName("ReceiveLocation");

			// Cycle through each Rloc
			foreach (XmlNode node in nodeRLoc)
			{
				// Assume this is an active RLoc
				bool IsActive = true;

				// If it has an attribute active and set to false then we do NOT
				// want to process this RLoc
				if(node.Attributes["active"] != null 
					&& node.Attributes["active"].Value.ToUpper() == "FALSE")
					IsActive = false;

				// Only process active RLocs
				if(IsActive)
				{
					// Create an RLoc object which will hold all the information from the config
					ReceiveLocation RLoc = new ReceiveLocation(node.Attributes["port"].Value,
						node.Attributes["name"].Value,
						Convert.ToDouble(node.Attributes["interval"].Value),
						Convert.ToDouble(node.Attributes["duration"].Value));

					// This must be set before the first tick, since SetState locks on it.
					RLoc.BTSConfig = BTSConfig;

					// Assume that the condition objects are valid
					bool ErrorInCondition = false;

					// If there is a start time, pass it along
					if (node.Attributes["startAt"] != null)
						RLoc.SetStartTime(node.Attributes["startAt"].Value);

					// Set the condition of the receive location, if present
					if (
						node.Attributes["enableConditionAssembly"] != null && 
						node.Attributes["enableConditionClass"] != null && 
						node.Attributes["enableConditionMethod"] != null && 
						!RLoc.SetCondition(
						node.Attributes["enableConditionAssembly"].Value, 
						node.Attributes["enableConditionClass"].Value, 
						node.Attributes["enableConditionMethod"].Value, true)
						)
					{
						EventLog.WriteEntry("BTSServiceWindows", 
							"Receive Location NOT created! Unable to create object for EnableLocation of " + RLoc.Port + ":" + RLoc.Name +". Is the condition assembly specified in the configuration file in the GAC?", 
							EventLogEntryType.Error);
						
						// Both conditions are still tried, so each failure is logged before the
						// location is dropped.
						ErrorInCondition = true;
					} 

					// Set the trigger of the receive location, if present
					if (
						node.Attributes["disableConditionAssembly"] != null && 
						node.Attributes["disableConditionClass"] != null && 
						node.Attributes["disableConditionMethod"] != null && 
						!RLoc.SetCondition(
						node.Attributes["disableConditionAssembly"].Value, 
						node.Attributes["disableConditionClass"].Value, 
						node.Attributes["disableConditionMethod"].Value, false)
						)
					{
						EventLog.WriteEntry("BTSServiceWindows", 
							"Receive Location NOT created! Unable to create object for DisableLocation of " + RLoc.Port + ":" + RLoc.Name +". Is the condition assembly specified in the configuration file in the GAC?", 
							EventLogEntryType.Error);
						
						ErrorInCondition = true;
					} 

					// If everything valid, store the Receive location
					if(!ErrorInCondition) arrLocations.Add(RLoc);

				}
			}
		}

		// Changes all the RLocs to their initial state and intializes their timers
		public void StartProcessing()
		{
			// Intialize state of all RLocs
			foreach(ReceiveLocation RLoc in arrLocations)
			{
				// The first switch comes Interval ms later, or at the startAt time.
				RLoc.Enable();
			}
			EventLog.WriteEntry("BTSServiceWindows", "ServiceWindowManager Started Processing");
		}

		// Stops all the RLoc timers
		public void StopProcessing()
		{
			foreach(ReceiveLocation RLoc in arrLocations)
			{
				// Only the timers stop. Each location keeps its current state.
				RLoc.Disable();
			}

		}

	}
}
