using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

// The messages share static state (PINs, the logger), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Compliance.Tests
{
    static class TestSetup
    {
        /// <summary>
        /// The links' reads block pool threads, as a tablet's many cores allow; on a two-core
        /// machine the pool would add threads too slowly and the USB replies would come after
        /// their one-second timeout.
        /// </summary>
        [ModuleInitializer]
        internal static void Init() => ThreadPool.SetMinThreads(16, 16);
    }
}
