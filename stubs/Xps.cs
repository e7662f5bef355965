// Stand-in for the WPF classes that zjobvalidator calls (WindowsBase, ReachFramework,
// PresentationFramework), which exist only on Windows. Only the members the program calls: opening
// the fixed document sequence here is finding the part that the package's fixedrepresentation
// relationship targets and parsing it as XML.
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows.Documents;
using System.Xml.Linq;

namespace System.IO.Packaging
{
    public static class PackageStore
    {
        internal static readonly Dictionary<Uri, Package> Packages = new Dictionary<Uri, Package>();

        public static void AddPackage(Uri uri, Package package)
        {
            Packages.Add(uri, package);
        }
    }
}

namespace System.Windows.Documents
{
    public class FixedDocumentSequence
    {
    }
}

namespace System.Windows.Xps
{
    public class XpsDocumentReader
    {
    }
}

namespace System.Windows.Xps.Packaging
{
    public class XpsDocument
    {
        private const string FixedRepresentation = "http://schemas.microsoft.com/xps/2005/06/fixedrepresentation";
        private readonly string path;

        public XpsDocument(Package package, CompressionOption compressionOption, string path)
        {
            this.path = path;
        }

        public XpsDocumentReader FixedDocumentSequenceReader
        {
            get { return new XpsDocumentReader(); }
        }

        /// <summary>
        /// Parses the start part of the package that PackageStore holds under the path's URI; throws
        /// when there is none or its root element is not FixedDocumentSequence.
        /// </summary>
        public FixedDocumentSequence GetFixedDocumentSequence()
        {
            Package package = PackageStore.Packages[new Uri(Path.GetFullPath(path))];
            PackageRelationship start = package.GetRelationshipsByType(FixedRepresentation).First();
            Uri partUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), start.TargetUri);
            using (Stream stream = package.GetPart(partUri).GetStream(FileMode.Open, FileAccess.Read))
            {
                if (XDocument.Load(stream).Root.Name.LocalName != "FixedDocumentSequence")
                    throw new InvalidDataException("The start part is not a FixedDocumentSequence.");
            }
            return new FixedDocumentSequence();
        }
    }
}
