// Stand-in: loads the sample data of the stand-in site and directory.
// Each file is data/<name>.xml beside the build output, loaded once a process and kept in memory,
// so changes last for the rest of the process and are never written back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Stubs
{
    internal static class DataFiles
    {
        private static readonly Dictionary<string, XElement> loaded = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the root element of data/<name>.xml, or null when there is no such file.
        /// </summary>
        public static XElement Load(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return null;
            }
            if (!loaded.TryGetValue(name, out XElement root))
            {
                string path = Path.Combine(AppContext.BaseDirectory, "data", name.ToLowerInvariant() + ".xml");
                if (!File.Exists(path))
                {
                    return null;
                }
                root = XDocument.Load(path).Root;
                loaded[name] = root;
            }
            return root;
        }

        /// <summary>
        /// The attribute of that name, ignoring case, or null.
        /// </summary>
        public static XAttribute Attribute(XElement element, string name)
        {
            foreach (XAttribute attribute in element.Attributes())
            {
                if (attribute.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return attribute;
                }
            }
            return null;
        }

        /// <summary>
        /// The child elements of that name, ignoring case.
        /// </summary>
        public static IEnumerable<XElement> Elements(XElement element, string name)
        {
            return element.Elements().Where(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when the element has that attribute with that value, both ignoring case.
        /// </summary>
        public static bool Is(XElement element, string name, string value)
        {
            XAttribute attribute = Attribute(element, name);
            return attribute != null && value != null && attribute.Value.Trim().Equals(value.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first child of the root of that class (any class when null) whose attribute has that
        /// value, or null.
        /// </summary>
        public static XElement Find(XElement root, string className, string name, string value)
        {
            return root.Elements().FirstOrDefault(e => (className == null || e.Name.LocalName.Equals(className, StringComparison.OrdinalIgnoreCase)) && Is(e, name, value));
        }

        /// <summary>
        /// Sets the attribute of that name, ignoring case, adding it when it is missing.
        /// </summary>
        public static void SetAttribute(XElement element, string name, string value)
        {
            XAttribute attribute = Attribute(element, name);
            if (attribute == null)
            {
                element.Add(new XAttribute(name, value));
            }
            else
            {
                attribute.Value = value;
            }
        }
    }
}
