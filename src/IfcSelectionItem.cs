/*
 * Groups one root ModelItem with the COM path contexts collected for it and its identifying text.
 * RootPaths has no setter, so it is filled in place.
 */
using System.Collections.Generic;
using Autodesk.Navisworks.Api;

namespace DWGExporter
{
    internal sealed class IfcSelectionItem
    {
        public ModelItem RootItem { get; set; }
        public List<IfcPathContext> RootPaths { get; } = new List<IfcPathContext>();
        public string RootIdentity { get; set; } = string.Empty;
        public string SelectionKey { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string RootFullPath { get; set; } = string.Empty;
        public string SourceModelName { get; set; } = string.Empty;
    }
}
