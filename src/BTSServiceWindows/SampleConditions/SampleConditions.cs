/*
 * Reports enable and disable conditions by checking whether marker files exist; the two checks are
 * independent, so both can be true.
 */
using System.IO;

namespace BTSServiceWindowsConditions
{
    public class Conditions
    {
        /// <summary>
        /// Relative path, so lookups resolve against the process working directory.
        /// </summary>
        private const string semaphorePath = @"./";

        public bool EnableCondition()
        {
            return File.Exists(semaphorePath + "semaphore_enable.txt");
        }

        public bool DisableCondition()
        {
            return File.Exists(semaphorePath + "semaphore_disable.txt");
        }
    }
}
