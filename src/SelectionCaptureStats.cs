/*
 * Counts what happened during one selection capture and tags the counts with the diagnostics
 * session id. The counters are plain settable integers that start at zero.
 */
namespace DWGExporter
{
    public sealed class SelectionCaptureStats
    {
        public string SessionId { get; set; } = string.Empty;
        public int RawSelectedRoots { get; set; }
        public int ExpandedDescendants { get; set; }
        public int GeometryBearingDescendants { get; set; }
        public int UniqueExportCandidates { get; set; }
        public int ZeroGeometryRoots { get; set; }
        public int DuplicateCandidatesCollapsed { get; set; }
        public int CandidatesWithRootContext { get; set; }
        public int CandidatesWithoutRootContext { get; set; }
        public int PathsDiscovered { get; set; }
        public int AddedInstances { get; set; }
        public int DuplicateInstances { get; set; }
        public int ItemsWithoutComPath { get; set; }

        /// <summary>
        /// MemberwiseClone is enough here, because every field is an int or an immutable string, so
        /// the copy shares nothing that can change.
        /// </summary>
        public SelectionCaptureStats Clone()
        {
            return (SelectionCaptureStats)MemberwiseClone();
        }
    }
}
