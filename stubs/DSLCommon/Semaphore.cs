// Stand-in for the maker's DSLCommon library: the process status and the migrate locks, in memory.
using System.Collections.Concurrent;

namespace DSLCommon.semaphore
{
    public enum ProviderProcess { ProcessMigrate }

    public static class ProviderDictionary
    {
        private static ConcurrentDictionary<string, string> values = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Keeps the latest value published for the process.
        /// </summary>
        public static void setValueDictionaryProcess(string guidCompany, string value, ProviderProcess process, string processID)
        {
            values[processID.ToLowerInvariant()] = value;
        }

        /// <summary>
        /// The host's reader: the latest value of the process, or null when none was published.
        /// </summary>
        public static string getValueDictionaryProcess(string processID)
        {
            string value;
            return values.TryGetValue(processID.ToLowerInvariant(), out value) ? value : null;
        }
    }

    public static class ProviderLock
    {
        private static ConcurrentDictionary<string, bool> locks = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// The host takes the company's migrate lock before a migration: false when it is held.
        /// </summary>
        public static bool getProcessMigrate(string guidCompany)
        {
            return locks.TryAdd(guidCompany.ToLowerInvariant(), true);
        }

        /// <summary>
        /// Releases the company's migrate lock.
        /// </summary>
        public static void setProcessMigrate(string guidCompany)
        {
            bool held;
            locks.TryRemove(guidCompany.ToLowerInvariant(), out held);
        }
    }
}
