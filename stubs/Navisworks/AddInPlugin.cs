// Stand-in for the Navisworks host API (not the real product): a plug-in the host runs from its
// add-ins.
namespace Autodesk.Navisworks.Api.Plugins
{
    public abstract class AddInPlugin : Plugin
    {
        public abstract int Execute(params string[] parameters);
    }
}
