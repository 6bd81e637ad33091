using System;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Navisworks.Api.Plugins;

namespace DWGExporter
{
    /// <summary>
    /// The start that Navisworks calls from its add-ins: it opens the Export DWG window and exports
    /// what the window confirms.
    /// </summary>
    [Plugin("DWGExporter", "DWGX", DisplayName = "Export DWG", ToolTip = "Gather picked parts and export them")]
    public class ExportDwgPlugin : AddInPlugin
    {
        public override int Execute(params string[] parameters)
        {
            var window = new ExportDwgWindow();
            window.ExportConfirmed += OnExportConfirmed;
            window.Show();
            return 0;
        }

        private static void OnExportConfirmed(object sender, ExportDwgConfirmedEventArgs e)
        {
            var window = (ExportDwgWindow)sender;
            window.BeginExportProgress("Exporting DWG...", "Saving to " + Path.GetFileName(e.SavePath));
            try
            {
                var result = ExportConfirmedItems(e, window);
                window.CompleteExportProgress("Finishing export...", "Saved to " + result.OutputPath);
            }
            catch (Exception ex)
            {
                window.CompleteExportProgress("Export failed.", ex.Message);
                MessageBox.Show(ex.Message, "DWGExporter", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Each confirmed row is exported as the part that was picked, scoped to the row's own COM
        /// path, so an instanced part exports the instance that was picked. The IFC is written at
        /// the chosen path with the IFC extension.
        /// </summary>
        internal static IfcExportResult ExportConfirmedItems(ExportDwgConfirmedEventArgs e, IProgressReporter progress)
        {
            var settings = new IfcExporterSettings();
            var selections = e.Items
                .Select(item =>
                {
                    var rootPath = IfcSelectionUtilities.CreatePathContext(item.Path);
                    rootPath.PathOrdinal = item.PathOrdinal;
                    var selection = new IfcSelectionItem
                    {
                        RootItem = item.Item,
                        RootIdentity = IfcSelectionUtilities.GetModelItemIdentity(item.Item),
                        SelectionKey = item.SelectionKey,
                        DisplayName = item.DisplayName,
                        RootFullPath = item.FullPath,
                        SourceModelName = Path.GetFileName(item.Item.Model?.FileName ?? string.Empty)
                    };
                    selection.RootPaths.Add(rootPath);
                    return selection;
                })
                .ToList();
            return new IfcExportService(settings).Export(selections, Path.ChangeExtension(e.SavePath, settings.IfcFileExtension), progress);
        }
    }
}
