// Stand-in for the Navisworks host API (not the real product), COM interop: an axis-aligned box.
namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public class InwLBox3f
    {
        public bool IsEmpty { get; set; }

        public InwLPos3f min_pos { get; set; }

        public InwLPos3f max_pos { get; set; }
    }
}
