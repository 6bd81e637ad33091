// Stand-in for the Navisworks host API (not the real product): the attribute that names a plug-in
// to the host.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId)
        {
            Name = name;
            DeveloperId = developerId;
        }

        public string Name { get; }

        public string DeveloperId { get; }

        public string DisplayName { get; set; }

        public string ToolTip { get; set; }
    }
}
