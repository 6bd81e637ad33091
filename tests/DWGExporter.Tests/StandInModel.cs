using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using DWGExporter;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DWGExporter.Tests
{
    /// <summary>
    /// A plant in the Navisworks stand-in: "Plant" holding the boxes "Pipe A" and "Pipe B", each a
    /// translated fragment with its own colour and properties. Log and output files go to a fresh
    /// temp folder, removed on Dispose.
    /// </summary>
    internal sealed class StandInModel : IDisposable
    {
        /// <summary>
        /// Box extents along x, y and z in document units; every pipe's box has the same size.
        /// </summary>
        public static readonly double[] BoxSize = { 4.0, 0.5, 0.25 };

        /// <summary>
        /// Twelve triangles as index triples into the eight corners, two per box face.
        /// </summary>
        private static readonly int[] BoxTriangles =
        {
            0, 2, 3, 0, 3, 1,
            4, 5, 7, 4, 7, 6,
            0, 1, 5, 0, 5, 4,
            2, 6, 7, 2, 7, 3,
            0, 4, 6, 0, 6, 2,
            1, 3, 7, 1, 7, 5
        };

        /// <summary>
        /// Offsets are kept for each pipe so WorldCorners can rebuild world positions without
        /// reading the fragment's transform.
        /// </summary>
        private readonly Dictionary<ModelItem, Vector3D> _offsets = new Dictionary<ModelItem, Vector3D>();

        public StandInModel(Units documentUnits, Units displayUnits)
        {
            LocalDataPaths.Root = Path.Combine(Path.GetTempPath(), "dwgexporter-tests-" + Guid.NewGuid().ToString("N"));
            OutputFolder = Path.Combine(LocalDataPaths.Root, "out");
            Directory.CreateDirectory(OutputFolder);

            Root = new ModelItem("Plant");
            // Pipe B sits 2 units beyond Pipe A in y, while each box is only 0.5 deep in y, so the
            // two boxes never overlap.
            PipeA = Root.AddChild(CreatePipe("Pipe A", new Vector3D(10, 20, 5), new Color(0.8, 0.2, 0.1), "40%", 0.15, true));
            PipeB = Root.AddChild(CreatePipe("Pipe B", new Vector3D(10, 22, 5), new Color(0.1, 0.4, 0.7), "0%", 0.2, false));

            Document = new Document
            {
                Units = documentUnits
            };
            Document.Models.Add(new Model("plant.nwd", Root));
            // These are global settings that the exporter reads; Dispose clears the active
            // document again.
            Application.ActiveDocument = Document;
            GlobalOptions.DisplayLinearUnits = displayUnits;
        }

        public Document Document { get; }
        public ModelItem Root { get; }
        public ModelItem PipeA { get; }
        public ModelItem PipeB { get; }
        public string OutputFolder { get; }

        /// <summary>
        /// Fills an IfcSelectionItem from IfcSelectionUtilities for one item.
        /// </summary>
        public IfcSelectionItem CreateSelection(ModelItem item)
        {
            var selection = new IfcSelectionItem
            {
                RootItem = item,
                RootIdentity = IfcSelectionUtilities.GetModelItemIdentity(item),
                DisplayName = IfcSelectionUtilities.GetPreferredName(item),
                RootFullPath = IfcSelectionUtilities.GetFullTreePath(item),
                SourceModelName = Path.GetFileName(item.Model.FileName)
            };
            selection.RootPaths.AddRange(IfcSelectionUtilities.GetExactPathContexts(item));
            // SelectionKey is built from RootPaths, so the paths must be added first.
            selection.SelectionKey = IfcSelectionUtilities.BuildPathScopedIdentity(selection.RootPaths, selection.RootIdentity);
            return selection;
        }

        /// <summary>The eight corners of a pipe's box in world coordinates (document units).</summary>
        public List<double[]> WorldCorners(ModelItem pipe)
        {
            // Throws KeyNotFoundException for items not made by CreatePipe, such as Root.
            var offset = _offsets[pipe];
            // Corner i takes each axis's far side from bits 0, 1 and 2; for example, corner 5
            // (binary 101) of Pipe A is (14, 20, 5.25).
            return Enumerable.Range(0, 8)
                .Select(corner => new[]
                {
                    offset.X + (corner & 1) * BoxSize[0],
                    offset.Y + ((corner >> 1) & 1) * BoxSize[1],
                    offset.Z + ((corner >> 2) & 1) * BoxSize[2]
                })
                .ToList();
        }

        public void Dispose()
        {
            Application.ActiveDocument = null;
            // Removes the temp folder together with the output and log files.
            Directory.Delete(LocalDataPaths.Root, true);
        }

        /// <summary>
        /// Returns an item whose geometry is the unit-origin box moved by a translation, with Item,
        /// Material and Pipe property categories; transparency is given as a percent display
        /// string.
        /// </summary>
        private ModelItem CreatePipe(string name, Vector3D offset, Color color, string transparency, double diameter, bool insulated)
        {
            // Corner i of the box has x, y and z taken from bits 0, 1 and 2 of i.
            var localVertices = Enumerable.Range(0, 8)
                .Select(corner => new Point3D(
                    (corner & 1) * BoxSize[0],
                    ((corner >> 1) & 1) * BoxSize[1],
                    ((corner >> 2) & 1) * BoxSize[2]))
                .ToArray();
            var pipe = new ModelItem(name)
            {
                Geometry = new ModelGeometry(color, new InwOaFragment3(Transform3D.CreateTranslation(offset), localVertices, BoxTriangles))
            };
            pipe.PropertyCategories.Add(new PropertyCategory("Item", new DataProperty("Name", VariantData.FromDisplayString(name))));
            pipe.PropertyCategories.Add(new PropertyCategory("Material", new DataProperty("Transparency", VariantData.FromDisplayString(transparency))));
            pipe.PropertyCategories.Add(new PropertyCategory(
                "Pipe",
                new DataProperty("Diameter", VariantData.FromDoubleLength(diameter)),
                new DataProperty("Insulated", VariantData.FromBoolean(insulated))));
            // Records the offset for WorldCorners, keyed by the returned item.
            _offsets[pipe] = offset;
            return pipe;
        }
    }
}
