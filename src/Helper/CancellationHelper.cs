/*
 * Keeps one process-wide map from process id to CancellationEntity. Every call upper-cases the id,
 * so "abc" and "ABC" name the same entry.
 */
using Migrador.Entities;
using System.Collections.Concurrent;

namespace Migrador.Helper
{
    public class CancellationHelper
    {
        private static ConcurrentDictionary<string, CancellationEntity> listCancellation = new ConcurrentDictionary<string, CancellationEntity>();

        public static void setCancellation(string processID, CancellationEntity cancel)
        {
            // When the id already exists, the update delegate returns the stored entity, so the
            // first registration stays until removeCancellation drops it.
            listCancellation.AddOrUpdate(processID.ToUpper(), cancel, (k, v) => v);
        }

        public static CancellationEntity getCancellation(string processID)
        {
            CancellationEntity cancel = null;
            // An unknown id answers null and is not added, so a later setCancellation registers it.
            listCancellation.TryGetValue(processID.ToUpper(), out cancel);
            return cancel;
        }

        public static bool removeCancellation(string processID)
        {
            CancellationEntity cancel;
            return listCancellation.TryRemove(processID.ToUpper(), out cancel);
        }
    }
}
