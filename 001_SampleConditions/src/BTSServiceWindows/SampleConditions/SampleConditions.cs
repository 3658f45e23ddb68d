using System.IO;

namespace BTSServiceWindowsConditions
{
    public class Conditions
    {
        private const string semaphorePath = @"C:\Visual Studio Projects\BTSServiceWindows\SampleConsoleApplication\";

        public bool EnableCondition()
        {
            return File.Exists(@"C:\Visual Studio Projects\BTSServiceWindows\SampleConsoleApplication\semaphore_enable.txt");
        }

        public bool DisableCondition()
        {
            return File.Exists(@"C:\Visual Studio Projects\BTSServiceWindows\SampleConsoleApplication\semaphore_disable.txt");
        }
    }
}
