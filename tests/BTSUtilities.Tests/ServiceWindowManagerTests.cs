/*
 * Tests the service-window manager end to end through its files. Each test writes a text catalog
 * with one "port/location=True|False" line per location, plus a config.xml pointing at it, then
 * starts a manager through Create. The test then polls the catalog and the event log files with
 * WaitFor until the expected state appears or 20 seconds pass. Dispose stops every manager a test
 * started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Nordetra.BTSUtilities.Tests
{
	// All tests share one class, so they never run beside each other: LoggingEnabled,
	// the event log folder and the working directory belong to the whole process
	public class ServiceWindowManagerTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own GUID folder for
		/// catalogs, config and event log.
		/// </summary>
		private readonly string Folder = Path.Combine(Path.GetTempPath(), "BTSServiceWindows", Guid.NewGuid().ToString());
		/// <summary>
		/// Every started manager is kept here so Dispose can stop it even when a test fails
		/// partway.
		/// </summary>
		private readonly List<ServiceWindowManager> Managers = new List<ServiceWindowManager>();

		public ServiceWindowManagerTests()
		{
			Directory.CreateDirectory(Folder);
			// The "local:" form makes Mono's EventLog write entries as files under this folder,
			// and EventLog() reads them back from there.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "eventlog"));
		}

		public void Dispose()
		{
			// A manager a test already stopped gets StopProcessing a second time here.
			foreach (ServiceWindowManager Manager in Managers)
				Manager.StopProcessing();
		}

		// Writes a catalog of its own and a config holding the given entries, and starts a manager on them
		private ServiceWindowManager Create(string catalog, string entries, bool logging = true)
		{
			// The number is the count of earlier managers, so the third Create in a test writes
			// catalog2.txt.
			string CatalogFile = Path.Combine(Folder, "catalog" + Managers.Count + ".txt");
			File.WriteAllText(CatalogFile, catalog);
			// config.xml is overwritten on each call, and its connection attribute names this
			// manager's catalog.
			File.WriteAllText(Path.Combine(Folder, "config.xml"), "<ServiceWindows connection=\"" + CatalogFile + "\">" + entries + "</ServiceWindows>");
			ServiceWindowManager Manager = new ServiceWindowManager(Path.Combine(Folder, "config.xml"));
			// Set before StartProcessing so that even the first switch follows it.
			Manager.LoggingEnabled = logging;
			Managers.Add(Manager);
			Manager.StartProcessing();
			return Manager;
		}

		// The catalog of the newest manager
		private string CatalogFile()
		{
			// Count - 1 is the number Create used, so after two Creates this is catalog1.txt.
			return Path.Combine(Folder, "catalog" + (Managers.Count - 1) + ".txt");
		}

		private string Catalog()
		{
			try
			{
				// FileNotFoundException derives from IOException, so a missing or busy file yields
				// "" and WaitFor simply polls again.
				return File.ReadAllText(CatalogFile());
			}
			catch (IOException)
			{
				return "";
			}
		}

		private string EventLog()
		{
			string Entries = "";
			// Before anything is logged the folder may not exist; the result is then empty.
			if (Directory.Exists(Path.Combine(Folder, "eventlog", "Application")))
				foreach (string Entry in Directory.GetFiles(Path.Combine(Folder, "eventlog", "Application"), "*.log"))
					Entries += File.ReadAllText(Entry);
			return Entries;
		}

		private static void WaitFor(Func<bool> condition)
		{
			// Polls every 20 ms; once the deadline passes, Assert.True fails the test with "Timed
			// out". A condition may also assert by itself.
			DateTime Deadline = DateTime.Now.AddSeconds(20);
			while (!condition())
			{
				Assert.True(DateTime.Now < Deadline, "Timed out");
				Thread.Sleep(20);
			}
		}

		[Fact]
		public void LocationIsEnabledAfterIntervalAndDisabledAfterDuration()
		{
			// A has a 300 ms interval and a 300 ms duration, so it goes True, False, True. Long
			// must stay enabled throughout its 60 s duration, so no poll may show it False.
			Create("P/A=False\nP/Long=False\n", "<ReceiveLocation port=\"P\" name=\"A\" interval=\"300\" duration=\"300\" />" +
				"<ReceiveLocation port=\"P\" name=\"Long\" interval=\"100\" duration=\"60000\" />");
			WaitFor(() => Catalog().Contains("P/Long=True"));
			foreach (string State in new[] { "P/A=True", "P/A=False", "P/A=True" })
				WaitFor(() =>
				{
					string Lines = Catalog();
					Assert.DoesNotContain("P/Long=False", Lines);
					return Lines.Contains(State);
				});
			// A location that can't be switched yet is tried again at its next tick
			Create("", "<ReceiveLocation port=\"P\" name=\"Late\" interval=\"100\" duration=\"60000\" />");
			// The catalog holds no Late line yet, so several 100 ms ticks pass before the line is
			// written.
			Thread.Sleep(500);
			File.WriteAllText(CatalogFile(), "P/Late=False\n");
			WaitFor(() => Catalog().Contains("P/Late=True"));
			// Locations switched while another one fails and discards its changes keep their new state
			string Switched = string.Concat(Enumerable.Range(0, 20).Select(i => "P/L" + i + "=False\n"));
			// The twenty intervals are staggered from 100 to 290 ms. Missing, at 1 ms, fails
			// against the catalog again and again meanwhile.
			Create(Switched, string.Concat(Enumerable.Range(0, 20).Select(i => "<ReceiveLocation port=\"P\" name=\"L" + i + "\" interval=\"" + (100 + i * 10) + "\" duration=\"60000\" />")) +
				"<ReceiveLocation port=\"P\" name=\"Missing\" interval=\"1\" duration=\"1\" />");
			// Exact equality also checks that line order is kept and no line is added.
			WaitFor(() => Catalog() == Switched.Replace("False", "True"));
		}

		[Fact]
		public void LocationsThatMayNotRunAreNeverSwitched()
		{
			// Only A may change. Inactive is switched off, Later starts an hour from now, Missing
			// is absent from the catalog, and the last three name a condition assembly, class or
			// method that doesn't exist.
			Create("P/A=False\nP/Inactive=False\nP/Later=False\nP/BadAssembly=False\nP/BadClass=False\nP/BadMethod=False\n",
				"<ReceiveLocation port=\"P\" name=\"A\" interval=\"200\" duration=\"200\" />" +
				"<ReceiveLocation port=\"P\" name=\"Inactive\" interval=\"100\" duration=\"60000\" active=\"false\" />" +
				"<ReceiveLocation port=\"P\" name=\"Later\" interval=\"100\" duration=\"60000\" startAt=\"" + DateTime.Now.AddHours(1).ToString("HH:mm") + "\" />" +
				"<ReceiveLocation port=\"P\" name=\"Missing\" interval=\"100\" duration=\"60000\" />" +
				"<ReceiveLocation port=\"P\" name=\"BadAssembly\" interval=\"100\" duration=\"60000\" enableConditionAssembly=\"NoSuchAssembly\" enableConditionClass=\"C\" enableConditionMethod=\"M\" />" +
				"<ReceiveLocation port=\"P\" name=\"BadClass\" interval=\"100\" duration=\"60000\" disableConditionAssembly=\"SampleConditions\" disableConditionClass=\"NoSuchClass\" disableConditionMethod=\"M\" />" +
				"<ReceiveLocation port=\"P\" name=\"BadMethod\" interval=\"100\" duration=\"60000\" enableConditionAssembly=\"SampleConditions\" enableConditionClass=\"BTSServiceWindowsConditions.Conditions\" enableConditionMethod=\"NoSuchMethod\" />");
			WaitFor(() => Catalog().Contains("P/A=True"));
			WaitFor(() => Catalog().Contains("P/A=False"));
			string Lines = "";
			// Lines keeps the snapshot that met the condition. Waiting for A's second enable lets
			// several ticks pass for the others.
			WaitFor(() => (Lines = Catalog()).Contains("P/A=True"));
			Assert.Equal(new[] { "P/A=True", "P/Inactive=False", "P/Later=False", "P/BadAssembly=False", "P/BadClass=False", "P/BadMethod=False" }, Lines.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
			// Splitting on the message and subtracting one counts it; a text holding it three
			// times splits into four pieces.
			Assert.Equal(3, EventLog().Split(new[] { "Receive Location NOT created!" }, StringSplitOptions.None).Length - 1);
			// Every entry has the one source, whatever its message
			Assert.DoesNotMatch("Source: (?!BTSServiceWindows\n)", EventLog());
		}

		[Fact]
		public void LoggingEnabledDecidesWhetherSwitchesAreLogged()
		{
			Create("P/Logged=False\n", "<ReceiveLocation port=\"P\" name=\"Logged\" interval=\"200\" duration=\"200\" />");
			WaitFor(() => EventLog().Contains("(P:Logged) Enabled location") && EventLog().Contains("(P:Logged) Disabled location"));
			Create("P/Quiet=False\n", "<ReceiveLocation port=\"P\" name=\"Quiet\" interval=\"200\" duration=\"200\" />", false);
			// Quiet is switched both ways, yet the Logged manager, still writing to the same log,
			// must show no entry for it.
			WaitFor(() => Catalog().Contains("P/Quiet=True"));
			WaitFor(() => Catalog().Contains("P/Quiet=False"));
			Assert.DoesNotContain("(P:Quiet)", EventLog());
		}

		[Fact]
		public void BadConfigIsReported()
		{
			Exception e = Assert.Throws<Exception>(() => new ServiceWindowManager(Path.Combine(Folder, "none.xml")));
			Assert.StartsWith("Unable to load config file", e.Message);
			// A config without a connection attribute gets past loading but fails at connecting.
			File.WriteAllText(Path.Combine(Folder, "config.xml"), "<ServiceWindows />");
			e = Assert.Throws<Exception>(() => new ServiceWindowManager(Path.Combine(Folder, "config.xml")));
			Assert.StartsWith("Unable to connect to BizTalk management database", e.Message);
		}

		[Fact]
		public void NoLocationSwitchesAfterStopProcessing()
		{
			ServiceWindowManager Manager = Create("P/A=False\n", "<ReceiveLocation port=\"P\" name=\"A\" interval=\"300\" duration=\"300\" />");
			WaitFor(() => EventLog().Contains("Enabled location"));
			Manager.StopProcessing();
			// 75 polls of 20 ms cover about 1.5 s, five times A's 300 ms duration, so any further
			// tick would have written False.
			for (int i = 0; i < 75; i++, Thread.Sleep(20))
				Assert.Equal("P/A=True", Catalog().Trim());
		}

		[Fact]
		public void SampleConditionsFollowTheSemaphoreFiles()
		{
			// The semaphore files below are written by relative name, so they land in the test
			// folder.
			Environment.CurrentDirectory = Folder;
			Create("P/Gated=False\nP/Held=False\n",
				"<ReceiveLocation port=\"P\" name=\"Gated\" interval=\"100\" duration=\"60000\" enableConditionAssembly=\"SampleConditions\" enableConditionClass=\"BTSServiceWindowsConditions.Conditions\" enableConditionMethod=\"EnableCondition\" />" +
				"<ReceiveLocation port=\"P\" name=\"Held\" interval=\"1000\" duration=\"100\" disableConditionAssembly=\"SampleConditions\" disableConditionClass=\"BTSServiceWindowsConditions.Conditions\" disableConditionMethod=\"DisableCondition\" />");
			// Held is enabled after 1 s. Its 100 ms duration then ends, but with no disable file
			// it stays enabled. Gated lacks its enable file.
			WaitFor(() => EventLog().Contains("(P:Held) Disabling condition not met"));
			Assert.Equal("P/Gated=False\nP/Held=True\n", Catalog());
			// An empty file is enough for Gated's enable condition to be met at a later tick.
			File.WriteAllText("semaphore_enable.txt", "");
			WaitFor(() => Catalog().Contains("P/Gated=True"));
			File.WriteAllText("semaphore_disable.txt", "");
			WaitFor(() => Catalog().Contains("P/Held=False"));
		}
	}
}
