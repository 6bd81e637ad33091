// Stand-in for the Navisworks host API (not the real product): the base of every plug-in.
namespace Autodesk.Navisworks.Api.Plugins
{
    public abstract class Plugin
    {
    }
}
