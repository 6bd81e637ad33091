// Small replacement for the xBIM toolkit (not the real library): one entity instance read from
// the DATA section of an ISO 10303-21 file.
using System.Collections.Generic;

namespace Xbim.Ifc
{
    internal sealed class StepRecord
    {
        public StepRecord(int label, string typeName, List<StepValue> parameters, string text)
        {
            Label = label;
            TypeName = typeName;
            Parameters = parameters;
            Text = text;
        }

        public int Label { get; }

        // Null for a complex instance, "(IFCA(...)IFCB(...))", which is only kept as text.
        public string TypeName { get; }

        public List<StepValue> Parameters { get; }

        // Everything after "#label=" up to the closing ";".
        public string Text { get; }
    }
}
