/*
 * Each row is immutable once built. It holds the root and the picked item, that item's COM path
 * and ordinal, a centre point, path and display text, part names, properties flattened to strings,
 * and keys and fragment data that tell rows apart. Rows show up in lists by their display name.
 */
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace DWGExporter
{
    /// <summary>
    /// One row of the export list: one COM path instance of a picked part.
    /// </summary>
    public sealed class SelectedItem
    {
        /// <summary>
        /// Stores every argument as given, with no checks and no copies. If a caller later changes
        /// a list or dictionary it passed in through another reference, this row sees the change,
        /// and null arguments stay null.
        /// </summary>
        public SelectedItem(
            ModelItem rootItem,
            ModelItem item,
            InwOaPath3 path,
            int pathOrdinal,
            Point3D center,
            string rootFullPath,
            string fullPath,
            string displayName,
            IReadOnlyList<string> partNames,
            IReadOnlyDictionary<string, string> properties,
            string selectionKey,
            string logicalSelectionKey,
            string pathIdentity,
            string fragmentSignature,
            int fragmentCount)
        {
            RootItem = rootItem;
            Item = item;
            Path = path;
            PathOrdinal = pathOrdinal;
            Center = center;
            RootFullPath = rootFullPath;
            FullPath = fullPath;
            DisplayName = displayName;
            PartNames = partNames;
            Properties = properties;
            SelectionKey = selectionKey;
            LogicalSelectionKey = logicalSelectionKey;
            PathIdentity = pathIdentity;
            FragmentSignature = fragmentSignature;
            FragmentCount = fragmentCount;
        }

        public ModelItem RootItem { get; }
        public ModelItem Item { get; }
        public InwOaPath3 Path { get; }
        public int PathOrdinal { get; }
        public Point3D Center { get; }
        public string RootFullPath { get; }
        public string FullPath { get; }
        public string DisplayName { get; }
        public IReadOnlyList<string> PartNames { get; }
        public IReadOnlyDictionary<string, string> Properties { get; }
        /// <summary>
        /// SelectionKey and LogicalSelectionKey are kept as separate values. Use them exactly as
        /// the code that builds the row supplied them.
        /// </summary>
        public string SelectionKey { get; }
        public string LogicalSelectionKey { get; }
        public string PathIdentity { get; }
        public string FragmentSignature { get; }
        public int FragmentCount { get; }

        // The list binds each row as {Binding}, so the row shows its name.
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
