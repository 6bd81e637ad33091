/*
 * Reads and writes the host's global selection resolution option, passing the integer through with
 * no checks or range limits.
 */
using Autodesk.Navisworks.Api;

namespace DWGExporter
{
    internal static class SelectionResolutionHelper
    {
        public static int GetSelectionResolution()
        {
            return GlobalOptions.SelectionResolution;
        }

        public static void SetSelectionResolution(int resolution)
        {
            GlobalOptions.SelectionResolution = resolution;
        }
    }
}
