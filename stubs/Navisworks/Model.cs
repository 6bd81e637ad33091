// Stand-in for the Navisworks host API (not the real product): a loaded model file and the root of
// its item tree.
namespace Autodesk.Navisworks.Api
{
    public class Model
    {
        public Model(string fileName, ModelItem rootItem)
        {
            FileName = fileName;
            rootItem.OwningModel = this;
        }

        public string FileName { get; }

        public Transform3D Transform { get; set; } = Transform3D.Identity;
    }
}
