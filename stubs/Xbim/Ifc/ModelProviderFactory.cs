// Small replacement for the xBIM toolkit (not the real library): the choice of model provider,
// of which this replacement has one, the in-memory provider.
namespace Xbim.Ifc
{
    public sealed class ModelProviderFactory
    {
        private volatile bool _memoryModelProviderChosen;

        internal bool MemoryModelProviderChosen => _memoryModelProviderChosen;

        public void UseMemoryModelProvider()
        {
            _memoryModelProviderChosen = true;
        }
    }
}
