/*
 * Groups a task bag with two cancellation sources and two tokens, named parent and child;
 * CancellationHelper stores one entity per process id.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Migrador.Entities
{
    public class CancellationEntity
    {
        public ConcurrentBag<Task> tasks { get; set; }
        public CancellationTokenSource parentTokenSource { get; set; }
        public CancellationTokenSource tokenSource { get; set; }
        public CancellationToken parentToken { get; set; }
        public CancellationToken token { get; set; }
    }
}
