using System;
using System.Windows;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using DWGExporter;

namespace DWGExporter.Example
{
    /// <summary>
    /// Does Navisworks' part and no more: builds a small model in the stand-in, selects two of its
    /// parts, calls the add-in's Execute and runs the WPF dispatcher until the window closes.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main()
        {
            var plant = new ModelItem("Plant");
            var pipeA = plant.AddChild(CreatePart("Pipe A", new Color(0.8, 0.2, 0.1), new Vector3D(0, 0, 0), "0%"));
            var pipeB = plant.AddChild(CreatePart("Pipe B", new Color(0.1, 0.4, 0.8), new Vector3D(3, 0, 0), "40%"));
            plant.AddChild(CreatePart("Tank", new Color(0.3, 0.7, 0.3), new Vector3D(0, 4, 0), "0%"));

            var document = new Document { Units = Units.Meters };
            document.Models.Add(new Model("plant.nwd", plant));
            Autodesk.Navisworks.Api.Application.ActiveDocument = document;
            GlobalOptions.DisplayLinearUnits = Units.Meters;
            document.CurrentSelection.CopyFrom(new[] { pipeA, pipeB });

            var application = new System.Windows.Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
            var result = new ExportDwgPlugin().Execute();
            application.Run();
            return result;
        }

        private static ModelItem CreatePart(string name, Color color, Vector3D offset, string transparency)
        {
            // A box of 1 x 0.5 x 0.5 model units in its own coordinates, placed at the offset.
            var vertices = new Point3D[8];
            for (var i = 0; i < vertices.Length; i++)
            {
                vertices[i] = new Point3D(i & 1, (i >> 1 & 1) * 0.5, (i >> 2 & 1) * 0.5);
            }

            var triangles = new[]
            {
                0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
                2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5
            };
            var part = new ModelItem(name)
            {
                Geometry = new ModelGeometry(color, new InwOaFragment3(Transform3D.CreateTranslation(offset), vertices, triangles))
            };
            part.PropertyCategories.Add(new PropertyCategory("Item", new DataProperty("Name", VariantData.FromDisplayString(name))));
            part.PropertyCategories.Add(new PropertyCategory("Material", new DataProperty("Transparency", VariantData.FromDisplayString(transparency))));
            return part;
        }
    }
}
