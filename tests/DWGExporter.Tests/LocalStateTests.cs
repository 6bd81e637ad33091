/*
 * Checks that config, expander state and the diagnostics log persist under LocalDataPaths.Root.
 * The constructor points that root at a new temp folder, and Dispose deletes it recursively;
 * because xUnit creates a fresh instance for each test, every test starts with no files. Each part
 * is also checked to fall back to defaults when its file is missing or unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace DWGExporter.Tests
{
    public class LocalStateTests : IDisposable
    {
        public LocalStateTests()
        {
            LocalDataPaths.Root = Path.Combine(Path.GetTempPath(), "dwgexporter-tests-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            Directory.Delete(LocalDataPaths.Root, true);
        }

        [Fact]
        public void ConfigIsReadBackThroughAFreshLoadAndFallsBackToTheDefaults()
        {
            // No config file exists yet, so Load returns defaults.
            Assert.False(AppConfigManager.Load().AutoExportAfterSave);

            AppConfigManager.Config.AutoExportAfterSave = true;
            AppConfigManager.Config.AddPointsToPipe = true;
            AppConfigManager.Config.StandardName = "Plant export";
            AppConfigManager.Save();
            var loaded = AppConfigManager.Load();
            Assert.True(loaded.AutoExportAfterSave);
            Assert.True(loaded.AddPointsToPipe);
            Assert.Equal("Plant export", loaded.StandardName);

            // Overwriting the saved config with unreadable text makes the next Load return
            // defaults again.
            File.WriteAllText(LocalDataPaths.ConfigFile, "not a config");
            Assert.False(AppConfigManager.Load().AutoExportAfterSave);
        }

        [Fact]
        public void ExpanderStatesAreKeptPerKeyAndFallBackToTheDefault()
        {
            // A key that was never stored returns the default passed in.
            Assert.True(UiStateManager.GetExpanderState("DwgExporter.ExportOptions", true));

            UiStateManager.SetExpanderState("DwgExporter.ExportOptions", false);
            UiStateManager.SetExpanderState("DwgExporter.SelectedItems", true);
            Assert.False(UiStateManager.GetExpanderState("DwgExporter.ExportOptions", true));
            Assert.True(UiStateManager.GetExpanderState("DwgExporter.SelectedItems", false));

            // A corrupt state file makes lookups return the caller's default.
            File.WriteAllText(UiStateManager.StateFilePath, "not a state");
            Assert.True(UiStateManager.GetExpanderState("DwgExporter.ExportOptions", true));
        }

        [Fact]
        public void DiagnosticsWriteOneLinePerCallOfASession()
        {
            var sessionId = ExportPipelineDiagnostics.StartSession("selection");
            ExportPipelineDiagnostics.Log(sessionId, "selection.change", "Selection cleared.");
            ExportPipelineDiagnostics.LogCounters(
                sessionId,
                "selection.confirmed",
                new KeyValuePair<string, object>("rawRoots", 2),
                new KeyValuePair<string, object>("savePath", "plant.dwg"));

            // Only lines tagged with this session's id in brackets are kept, since the log file
            // may hold other lines.
            var lines = File.ReadAllLines(LocalDataPaths.DiagnosticsLogFile)
                .Where(line => line.Contains("[" + sessionId + "]"))
                .ToList();
            // Three lines: StartSession writes the first, then one each for Log and LogCounters.
            Assert.Equal(3, lines.Count);
            Assert.EndsWith("selection.change: Selection cleared.", lines[1]);
            // Counters are written as name=value pairs joined by a comma and space, in the order
            // given.
            Assert.EndsWith("selection.confirmed: rawRoots=2, savePath=plant.dwg", lines[2]);
            // Each call to StartSession returns a new id.
            Assert.NotEqual(sessionId, ExportPipelineDiagnostics.StartSession("selection"));
        }
    }
}
