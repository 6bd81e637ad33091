/*
 * Lets long-running work report a status line, optional counts and optional detail text.
 */
namespace DWGExporter
{
    public interface IProgressReporter
    {
        void UpdateProgress(string statusMessage, double? current, double? total, string detailMessage = null);
    }
}
