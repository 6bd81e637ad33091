// Small replacement for the xBIM toolkit (not the real library): a named transaction on a model.
using Xbim.Common;

namespace Xbim.Ifc
{
    // Changes apply to the model at once: there is no rollback, so a transaction only records
    // whether it was committed.
    internal sealed class Transaction : ITransaction
    {
        public Transaction(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool IsCommitted { get; private set; }

        public void Commit()
        {
            IsCommitted = true;
        }

        public void Dispose()
        {
        }
    }
}
