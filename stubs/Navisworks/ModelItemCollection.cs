// Stand-in for the Navisworks host API (not the real product): a collection of model items.
using System.Collections.ObjectModel;

namespace Autodesk.Navisworks.Api
{
    public class ModelItemCollection : Collection<ModelItem>
    {
    }
}
