using System.Xml.Linq;

namespace ProjenyLib.Util
{
    internal static class XDocumentExtensions
    {
        public static XElement AddElement(this XElement parentElem, XName elemName)
        {
            var elem = new XElement(elemName);
            parentElem.Add(elem);
            return elem;
        }

        /// <summary>
        /// Only elements with no namespace are moved into ns. Elements that already carry a
        /// namespace keep it, but their children are still visited.
        /// </summary>
        public static void SetDefaultNamespace(this XElement elem, XNamespace ns)
        {
            if (elem.Name.NamespaceName == string.Empty)
                elem.Name = ns + elem.Name.LocalName;

            foreach (var child in elem.Elements())
                SetDefaultNamespace(child, ns);
        }
    }
}
