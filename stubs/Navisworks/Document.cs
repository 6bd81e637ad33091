// Stand-in for the Navisworks host API (not the real product): a document with its models, current
// selection, view and units.
using System.Collections.Generic;
using Autodesk.Navisworks.Api.DocumentParts;

namespace Autodesk.Navisworks.Api
{
    public class Document
    {
        public DocumentCurrentSelection CurrentSelection { get; } = new DocumentCurrentSelection();

        public View ActiveView { get; } = new View();

        public Units Units { get; set; } = Units.Millimeters;

        public List<Model> Models { get; } = new List<Model>();
    }
}
