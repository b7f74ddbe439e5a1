/*
 * Serves as the base for tests that work in their own folder. Each test instance gets a new
 * GUID-named folder under the temp path, and the folder is deleted with its contents when the
 * instance is disposed. Next takes items from a BlockingCollection until one passes the filter,
 * and fails the test when ten seconds in total pass first.
 */
namespace Ixsarix.Pegasus.IO.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;

    using Xunit;

    /// <summary>
    /// A new temporary folder for each test, and a bounded wait for the events of the timers and
    /// watchers.
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Created when the test instance is constructed, which xUnit does once for each test.
        /// </summary>
        protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        protected static T Next<T>(BlockingCollection<T> items, Func<T, bool> wanted = null)
        {
            var deadline = DateTime.UtcNow + Wait;
            while (true)
            {
                // The time left, clamped at zero so TryTake never gets a negative timeout; items
                // the filter skips use up the same ten seconds.
                var left = deadline - DateTime.UtcNow;
                Assert.True(items.TryTake(out var item, left > TimeSpan.Zero ? left : TimeSpan.Zero), "no event came in time");
                if (wanted == null || wanted(item))
                {
                    return item;
                }
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
