/*
 * Carries what an export confirmation passes on: the chosen rows, a custom name, capture
 * statistics, the target path and whether the export was triggered automatically. The constructor
 * stores each reference as given, without checking or copying it.
 */
using System;
using System.Collections.Generic;

namespace DWGExporter
{
    public sealed class ExportDwgConfirmedEventArgs : EventArgs
    {
        public ExportDwgConfirmedEventArgs(IReadOnlyList<SelectedItem> items, string customName, SelectionCaptureStats stats, string savePath, bool autoTriggered)
        {
            Items = items;
            CustomName = customName;
            Stats = stats;
            SavePath = savePath;
            AutoTriggered = autoTriggered;
        }

        public IReadOnlyList<SelectedItem> Items { get; }
        public string CustomName { get; }
        public SelectionCaptureStats Stats { get; }
        public string SavePath { get; }
        public bool AutoTriggered { get; }
    }
}
