// Small replacement for the xBIM toolkit (not the real library): who writes a file, used in
// the header of a saved file.
namespace Xbim.IO
{
    public class XbimEditorCredentials
    {
        public string ApplicationDevelopersName { get; set; }

        public string ApplicationFullName { get; set; }

        public string ApplicationIdentifier { get; set; }

        public string ApplicationVersion { get; set; }

        public string EditorsFamilyName { get; set; }

        public string EditorsGivenName { get; set; }

        public string EditorsOrganisationName { get; set; }
    }
}
