// Small replacement for the xBIM toolkit (not the real library): one parameter value read from
// an ISO 10303-21 file, with the text it was read from.
using System.Collections.Generic;

namespace Xbim.Ifc
{
    internal enum StepValueKind
    {
        Unset,
        Derived,
        Integer,
        Real,
        String,
        Binary,
        Enumeration,
        Reference,
        List,
        Typed
    }

    internal sealed class StepValue
    {
        public StepValue(StepValueKind kind, string text, List<StepValue> items, string raw)
        {
            Kind = kind;
            Text = text;
            Items = items;
            Raw = raw;
        }

        public StepValueKind Kind { get; }

        // The decoded string, the number, the enumeration name, the referenced label or the
        // name of a typed value.
        public string Text { get; }

        // The items of a list; the one parameter of a typed value.
        public List<StepValue> Items { get; }

        // The text of the value as it stands in the file.
        public string Raw { get; }
    }
}
