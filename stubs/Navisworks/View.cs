// Stand-in for the Navisworks host API (not the real product): the active view, keeping its
// clipping-planes text.
namespace Autodesk.Navisworks.Api
{
    public class View
    {
        private string _clippingPlanes = string.Empty;

        public string GetClippingPlanes()
        {
            return _clippingPlanes;
        }

        public bool TrySetClippingPlanes(string planes)
        {
            _clippingPlanes = planes;
            return true;
        }

        public void SetClippingPlanes(string planes)
        {
            _clippingPlanes = planes;
        }
    }
}
