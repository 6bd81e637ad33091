/*
 * Switches xbim to its in-memory model provider once per process. The lock and the flag make
 * repeated or concurrent calls return without doing it again.
 */
using Xbim.Ifc;

namespace DWGExporter
{
    internal static class XbimInitializer
    {
        private static readonly object Sync = new object();
        private static bool _initialized;

        public static void EnsureInitialized()
        {
            lock (Sync)
            {
                if (_initialized)
                {
                    return;
                }

                IfcStore.ModelProviderFactory.UseMemoryModelProvider();
                _initialized = true;
            }
        }
    }
}
