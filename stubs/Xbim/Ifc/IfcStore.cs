// Small replacement for the xBIM toolkit (not the real library): an in-memory IFC4 model that
// is created empty or read from an ISO 10303-21 file, and saved as one.
using System;
using System.IO;
using System.Text;
using Xbim.Common;
using Xbim.Common.Step21;
using Xbim.IO;

namespace Xbim.Ifc
{
    public sealed class IfcStore : IModel, IDisposable
    {
        private readonly EntityCollection _instances;
        private readonly XbimEditorCredentials _editorDetails;

        private IfcStore(XbimEditorCredentials editorDetails)
        {
            _instances = new EntityCollection(this);
            _editorDetails = editorDetails;
        }

        public static ModelProviderFactory ModelProviderFactory { get; } = new ModelProviderFactory();

        public IEntityCollection Instances => _instances;

        // IFC4 is the only schema and memory the only store this replacement has.
        public static IfcStore Create(XbimEditorCredentials editorDetails, XbimSchemaVersion ifcVersion, XbimStoreType storageType)
        {
            EnsureModelProvider();
            return new IfcStore(editorDetails);
        }

        // The model is read whole into memory and can be changed whatever the access mode; the
        // file is only written by SaveAs.
        public static IfcStore Open(string path, XbimEditorCredentials editorDetails = null, XbimDBAccess accessMode = XbimDBAccess.Read)
        {
            EnsureModelProvider();
            var model = new IfcStore(editorDetails);
            StepReader.Read(File.ReadAllText(path, Encoding.UTF8), model._instances);
            return model;
        }

        public ITransaction BeginTransaction(string name)
        {
            return new Transaction(name);
        }

        public void Delete(IPersistEntity entity)
        {
            _instances.Remove(entity);
        }

        public void SaveAs(string path, StorageType storageType)
        {
            var text = StepWriter.Write(_instances, Path.GetFileName(path), _editorDetails, DateTime.Now);
            File.WriteAllText(path, text, new UTF8Encoding(false));
        }

        // Nothing to release: the model lives in memory only.
        public void Dispose()
        {
        }

        private static void EnsureModelProvider()
        {
            if (!ModelProviderFactory.MemoryModelProviderChosen)
            {
                throw new InvalidOperationException("No model provider is set: call IfcStore.ModelProviderFactory.UseMemoryModelProvider() first.");
            }
        }
    }
}
