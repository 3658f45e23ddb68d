/*
 * Runs the service-window manager on the config file named by the first argument until Enter is
 * pressed.
 */
using System;
using Nordetra.BTSUtilities;

namespace BTSServiceWindows
{
	class SampleConsoleApplication
	{
		static void Main(string[] args)
		{
			ServiceWindowManager Manager = new ServiceWindowManager(args[0]);
			Manager.StartProcessing();
			Console.WriteLine("Service windows running, press Enter to stop");
			Console.ReadLine();
			Manager.StopProcessing();
		}
	}
}
