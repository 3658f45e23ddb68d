using System;
using System.Reflection;
using System.Timers;
using System.Diagnostics;
using Microsoft.BizTalk.ExplorerOM;

namespace Nordetra.BTSUtilities
{
	/// <summary>
	/// One receive location switched by its own timer: off for Interval ms, then on for Duration
	/// ms, repeating. Only one of the two handlers is attached at any time.
	/// </summary>
	public class ReceiveLocation
	{
		// Public variables from config
		public String Name;
		public String Port;
		public double Interval;
		public double Duration;

		// Timer that disables/enables the locations
		private Timer Timer;

		// BizTalk ExplorerOM
		public BtsCatalogExplorer BTSConfig;

		// Variables for EnableLocation condition
		private object EnableConditionInstance;
		private MethodInfo EnableConditionMethod;
		private bool CheckEnableCondition;

		// Variables for DisableLocation condition
		private object DisableConditionInstance;
		private MethodInfo DisableConditionMethod;
		private bool CheckDisableCondition;
		
		// 2 handlers that we use to initiate/stop timer
		private System.Timers.ElapsedEventHandler EnableHandler;
		private System.Timers.ElapsedEventHandler DisableHandler;

		public static bool LoggingEnabled;

		/// <summary>
		/// The timer starts stopped, with the enable handler attached, so the first tick after
		/// Enable() switches the location on. Interval must be above zero or the timer's setter
		/// throws. Duration is applied only at the first switch.
		/// </summary>
		public ReceiveLocation(string port, string rloc, double interval, double duration)
		{
			Timer = new Timer();
			EnableHandler = new System.Timers.ElapsedEventHandler(EnableLocation);
			DisableHandler = new System.Timers.ElapsedEventHandler(DisableLocation);

			Timer.Elapsed += EnableHandler;
			Timer.Enabled = false;
			Timer.Interval = interval;

			this.Port = port;
			Name = rloc;
			this.Interval = interval;
			this.Duration = duration;
		}

		// Enables the location
		// If the enable condition is empty or if the enabling method returns true then it is allowed to continue
		private void EnableLocation(object sender, ElapsedEventArgs e)
		{
			// If there is a enable condition and it meets the conditions to run the method then Continue
			// If there isn't a condition then Continue
			// Otherwise do not Continue
			if (
				(CheckEnableCondition && (bool)EnableConditionMethod.Invoke(EnableConditionInstance, new object[] {})) || 
				!CheckEnableCondition
				)
			{
				// All the receive locations are controlled by 1 timer, we don't want any other
				// receive locations enabled while we are configuring this one
				Timer.Enabled = false;


				// Enable the receive location
				SetState(true);

				// Set the timer to a new interval
				Timer.Interval = Duration;
				// Now we want to disable this loc. after some time
				Timer.Elapsed -= EnableHandler;
				// This swap makes the next tick, Duration ms from now, switch the location off. If
				// SetState threw above, the swap is skipped and the next tick, Interval ms later,
				// tries enabling again.
				Timer.Elapsed += DisableHandler;

				Timer.Enabled = true;
				if(LoggingEnabled)
					Log("Enabled location");
			}
			else
			{
				// The timer keeps its handler and interval, so the condition is asked again every
				// Interval ms.
				if(CheckEnableCondition && LoggingEnabled)
					Log("Enabling condition not met");
			}
		}

		// Disables the receive location
		// If the Disable condition is empty or if the disabling method returns true then it is allowed to continue
		private void DisableLocation(object sender, ElapsedEventArgs e)
		{
			// If there is a disable condition and it meets the conditions to run the method then Continue
			// If there isn't a condition then Continue
			// Otherwise do not Continue
			if (
				(CheckDisableCondition && (bool)DisableConditionMethod.Invoke(DisableConditionInstance, new object[] {})) || 
				!CheckDisableCondition
				)
			{
				Timer.Enabled = false;

				// Disable the receive location
				SetState(false);

				// Back to the off phase: the next tick, Interval ms from now, runs the enable
				// handler.
				Timer.Interval = Interval;
				Timer.Elapsed -= DisableHandler;
				Timer.Elapsed += EnableHandler;

				Timer.Enabled = true;
				if(LoggingEnabled)
					Log("Disabled location");
			}
			else
			{
				// The location stays on, and the condition is asked again every Duration ms.
				if(CheckDisableCondition && LoggingEnabled)
					Log("Disabling condition not met");
			}
		}
		/// <summary>
		/// The class needs a public parameterless constructor. The method must take no arguments
		/// and return bool, or each tick's Invoke or cast throws. The check flag is set only once
		/// the instance and the method both exist.
		/// </summary>
		public bool SetCondition(string AssemblyName, string ClassName, string MethodName, bool SetEnabledCondition)
		{
			// Assume the best
			bool ReturnValue = true;

			// This gives null for an assembly it cannot find. The GetType call below then throws
			// inside the try, so the method returns false.
			Assembly a = Assembly.LoadWithPartialName(AssemblyName);

			try
			{
				// Create objects for trigger method
				Type t = a.GetType(ClassName);

				if (SetEnabledCondition)
				{	
					EnableConditionInstance = Activator.CreateInstance(t); 
					// GetMethod gives null for an unknown name and throws for an overloaded one.
					// Both cases end in the catch.
					EnableConditionMethod = t.GetMethod(MethodName) ?? throw new MissingMethodException(ClassName, MethodName);
					CheckEnableCondition = true;
				}
				else
				{	
					DisableConditionInstance = Activator.CreateInstance(t); 
					DisableConditionMethod = t.GetMethod(MethodName) ?? throw new MissingMethodException(ClassName, MethodName);
					CheckDisableCondition = true;
				}

			}
			catch(Exception e)
			{
				// This is logged whatever LoggingEnabled says.
				Log("Unable to create objects for a condition (Assembly: " + AssemblyName + ", Class:" + ClassName + ", Method:" + MethodName + " Error:" + e.Message);
				ReturnValue = false;
			}

			return ReturnValue;
		}
		
		private void Log(string message)
		{
			// For example, port P and location A give "ServiceWindows: (P:A) Enabled location".
			message = "ServiceWindows: (" + this.Port + ":" + this.Name + ") " + message;
			EventLog.WriteEntry("BTSServiceWindows", message);
		}

		public void Enable()
		{
			// The current phase resumes, with its interval counted again from now.
			Timer.Enabled = true;
		}

		/// <summary>
		/// This only stops switching. The location keeps the state it was last set to.
		/// </summary>
		public void Disable()
		{
			Timer.Enabled = false;
		}

		// This method changes a receive locations initial interval so that the
		// receive location does not start receiving until the StartProcessing method
		// is run and the start time is reached
		public void SetStartTime(String startTime)
		{
			// Called before any switch, this changes only the first wait. The handler is still the
			// enable one, so the location comes on at startAt. Later phases use Interval and
			// Duration. Example: at 22:00, startAt 06:00 gives -16h, so 86,400,000 - 57,600,000 =
			// 28,800,000 ms (8h).
			bool PreviousState;
			TimeSpan ts;

			// Determine the state of the timer
			PreviousState = Timer.Enabled;

			// Turn off the timer
			Timer.Enabled = false;

			// Calculate the difference between now and startTime
			ts = Convert.ToDateTime(startTime) - DateTime.Now;

			// If the difference is negative then we need to take the startTime and add
			// a day (86400000 miliseconds) to it, so we use a negative number and add
			// 86400000
			if (ts.TotalMilliseconds < 0)
				ts = new TimeSpan(0,0,0,0,(86400000 + (int)ts.TotalMilliseconds));

			// Set the Timer Interval to the number of miliseconds between startime and now,
			// Adding a day, if it needed it
			Timer.Interval = ts.TotalMilliseconds;
			
			// Log when it will start
			if(LoggingEnabled)
				Log("Waiting " + ts.ToString() + " to start processing location ");
			
			// Set the timer back to what it was before
			Timer.Enabled = PreviousState;
		}

		// Helper method to turn RLoc on/off
		// The locations share one BTSConfig, so one at a time changes and saves it
		private void SetState(bool state)
		{
			// DiscardChanges drops every unsaved edit on this shared explorer. The set, the save
			// and the discard must therefore not interleave with another location's.
			lock (BTSConfig)
			{
				try
				{
					// An unknown port or location throws into the catch below.
					BTSConfig.ReceivePorts[Port].ReceiveLocations[Name].Enable = state;
					BTSConfig.SaveChanges();
				}
				catch(Exception e)
				{
					// Keep the timer running, so the next tick tries again
					Timer.Enabled = true;
					// Callers stop the timer before SetState, so it is restarted above to retry at
					// the next tick in the same phase.
					BTSConfig.DiscardChanges();
					throw new Exception("Unable to save BTS Explore OM changes.", e);
				}
			}
		}
	}
}
