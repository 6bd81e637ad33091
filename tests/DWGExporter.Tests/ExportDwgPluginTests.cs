/*
 * Tests the export path from start to end. CreateRow builds one selection row per part of a
 * StandInModel, and ExportDwgPlugin.ExportConfirmedItems writes those rows to a file. IfcStore
 * then opens the written file to read the building element proxies back. RecordingProgressReporter
 * records every status message, so the test can check that saving was reported.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Xbim.Ifc;
using Xbim.Ifc4.SharedBldgElements;
using Xunit;

namespace DWGExporter.Tests
{
    public class ExportDwgPluginTests
    {
        [Fact]
        public void ConfirmedRowsAreWrittenAsIfcNextToTheChosenName()
        {
            using var plant = new StandInModel(Units.Meters, Units.Meters);
            var rows = new List<SelectedItem> { CreateRow(plant.PipeA), CreateRow(plant.PipeB) };
            var savePath = Path.Combine(plant.OutputFolder, "plant export.dwg");
            var progress = new RecordingProgressReporter();

            var result = ExportDwgPlugin.ExportConfirmedItems(new ExportDwgConfirmedEventArgs(rows, null, new SelectionCaptureStats(), savePath, false), progress);

            // Only the extension changes. The chosen ".dwg" path becomes an ".ifc" file in the
            // same folder, and the space in the name is kept.
            Assert.Equal(Path.Combine(plant.OutputFolder, "plant export.ifc"), result.OutputPath);
            using var model = IfcStore.Open(result.OutputPath);
            // The names are sorted before the comparison, so the result does not depend on the
            // order in which the proxies come back from the file.
            Assert.Equal(new[] { "Pipe A", "Pipe B" }, model.Instances.OfType<IfcBuildingElementProxy>().Select(proxy => proxy.Name.ToString()).OrderBy(name => name));
            Assert.Contains("Saving file...", progress.Statuses);
        }

        /// <summary>
        /// A row as the window adds it for a part picked on its own: the part is both root and
        /// item, with its one COM path.
        /// </summary>
        private static SelectedItem CreateRow(ModelItem part)
        {
            var identity = IfcSelectionUtilities.GetModelItemIdentity(part);
            var fullPath = IfcSelectionUtilities.GetFullTreePath(part);
            var name = IfcSelectionUtilities.GetPreferredName(part);
            // If a part has no path context, or several, Single() throws and the test fails. It
            // never picks one of them silently.
            var path = IfcSelectionUtilities.GetExactPathContexts(part).Single();
            // The row stores the centre of the box. For example, Min (0,0,0) and Max (2,4,6) give
            // (1,2,3).
            var box = part.BoundingBox(true);
            return new SelectedItem(
                part,
                part,
                path.Path,
                1,
                new Point3D((box.Min.X + box.Max.X) / 2, (box.Min.Y + box.Max.Y) / 2, (box.Min.Z + box.Max.Z) / 2),
                fullPath,
                fullPath,
                name,
                new List<string> { name },
                null,
                string.Join("|", identity, identity, path.PathIdentity, path.FragmentSignature),
                identity + "|" + identity,
                path.PathIdentity,
                path.FragmentSignature,
                path.FragmentCount);
        }

        private sealed class RecordingProgressReporter : IProgressReporter
        {
            public List<string> Statuses { get; } = new List<string>();

            /// <summary>
            /// Only the status text is recorded. The counts and the detail message are dropped.
            /// </summary>
            public void UpdateProgress(string statusMessage, double? current, double? total, string detailMessage = null)
            {
                Statuses.Add(statusMessage);
            }
        }
    }
}
