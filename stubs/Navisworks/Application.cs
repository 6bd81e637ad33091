// Stand-in for the Navisworks host API (not the real product): the application's active document
// and version.
namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        public static Document ActiveDocument { get; set; }

        public static string Version => typeof(Application).Assembly.GetName().Version.ToString();
    }
}
