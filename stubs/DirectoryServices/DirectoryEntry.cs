// Stand-in for the ADSI providers of System.DirectoryServices, which Mono lacks. IIS:// is IIS 6's
// metabase, kept in $INETSRV/MetaBase.xml; WinNT://<this computer>,Computer lists this computer's
// groups and users from /etc/group and /etc/passwd; LDAP:// is the domain, when DOMAIN_LDIF names
// an LDIF file that stands for its directory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        internal readonly string Path;
        private PropertyCollection properties;
        private DirectoryEntries children;
        private XDocument metabase;
        private XElement node;

        public DirectoryEntry(string path)
        {
            Path = path;
        }

        internal DirectoryEntry(string path, PropertyCollection properties)
        {
            Path = path;
            this.properties = properties;
        }

        /// <summary>
        /// The properties are read when first asked for, and what is set on them is written only
        /// by CommitChanges.
        /// </summary>
        public PropertyCollection Properties
        {
            get { return properties ?? (properties = Load()); }
        }

        public DirectoryEntries Children
        {
            get { return children ?? (children = new DirectoryEntries(Path)); }
        }

        private PropertyCollection Load()
        {
            if (Path.Equals("LDAP://rootDSE", StringComparison.OrdinalIgnoreCase))
            {
                PropertyCollection rootDSE = new PropertyCollection();
                rootDSE["defaultNamingContext"].Add(Ldif.Entries()[0]["dn"][0]);
                return rootDSE;
            }
            if (Path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                return Ldif.Entries().First(e => string.Equals((string)e["dn"][0], Path.Substring("LDAP://".Length), StringComparison.OrdinalIgnoreCase));
            if (!Path.StartsWith("IIS://", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("No ADSI provider for " + Path + ".");
            // IIS://localhost/W3svc/1/Root/dvweb is the node /LM/W3SVC/1/ROOT/dvweb; each other
            // attribute is a property, a multi-valued one holding one value a line.
            string location = "/LM" + Path.Substring(Path.IndexOf('/', "IIS://".Length));
            using (XmlTextReader reader = new XmlTextReader(MetaBaseFile))
                metabase = XDocument.Load(reader);
            node = metabase.Root.Descendants().First(e => string.Equals((string)e.Attribute("Location"), location, StringComparison.OrdinalIgnoreCase));
            PropertyCollection result = new PropertyCollection();
            foreach (XAttribute attribute in node.Attributes().Where(a => a.Name != "Location"))
            {
                foreach (string line in attribute.Value.Split('\n').Select(l => l.Trim()).Where(l => l.Length != 0))
                {
                    int number;
                    result[attribute.Name.LocalName].Add(int.TryParse(line, out number) ? (object)number : line);
                }
            }
            return result;
        }

        private static string MetaBaseFile
        {
            get { return System.IO.Path.Combine(Environment.GetEnvironmentVariable("INETSRV"), "MetaBase.xml"); }
        }

        public void CommitChanges()
        {
            if (node == null)
                return;
            // A property without values is removed.
            foreach (string name in properties.PropertyNames)
                node.SetAttributeValue(name, properties[name].Count == 0 ? null : string.Join("\n", properties[name]));
            metabase.Save(MetaBaseFile);
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The properties of an entry by name, case-insensitively, in the order they were read.
    /// </summary>
    public class PropertyCollection
    {
        private readonly OrderedDictionary values = new OrderedDictionary(StringComparer.OrdinalIgnoreCase);

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                if (!values.Contains(propertyName))
                    values.Add(propertyName, new PropertyValueCollection());
                return (PropertyValueCollection)values[propertyName];
            }
        }

        /// <summary>
        /// A copy, so that the properties can be changed while it is walked.
        /// </summary>
        public ICollection PropertyNames
        {
            get { return new ArrayList(values.Keys); }
        }
    }

    public class PropertyValueCollection : List<object>
    {
        public object Value
        {
            get { return Count == 0 ? null : Count == 1 ? this[0] : ToArray(); }
        }
    }

    /// <summary>
    /// The children of WinNT://<this computer>,Computer of the classes in SchemaFilter: its groups
    /// and its users.
    /// </summary>
    public class DirectoryEntries : IEnumerable
    {
        private readonly string path;
        private readonly StringCollection schemaFilter = new StringCollection();

        internal DirectoryEntries(string path)
        {
            this.path = path;
        }

        public StringCollection SchemaFilter
        {
            get { return schemaFilter; }
        }

        public IEnumerator GetEnumerator()
        {
            Match computer = Regex.Match(path, "^WinNT://([^/,]+),Computer$", RegexOptions.IgnoreCase);
            if (!computer.Success || !computer.Groups[1].Value.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("No ADSI provider for the children of " + path + ".");
            foreach (string schema in new[] { "Group", "User" })
            {
                if (!schemaFilter.Contains(schema))
                    continue;
                foreach (string line in File.ReadAllLines(schema == "Group" ? "/etc/group" : "/etc/passwd"))
                {
                    PropertyCollection properties = new PropertyCollection();
                    properties["Name"].Add(line.Split(':')[0]);
                    yield return new DirectoryEntry("WinNT://" + computer.Groups[1].Value + "/" + properties["Name"][0], properties);
                }
            }
        }
    }

    /// <summary>
    /// Finds the entries under the search root whose attributes match every term of Filter, such
    /// as "(&(objectCategory=Group)(objectClass=Group))", case-insensitively and in any value.
    /// </summary>
    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
        }

        public string Filter { get; set; }

        public SearchResultCollection FindAll()
        {
            string root = searchRoot.Path.Substring("LDAP://".Length);
            MatchCollection terms = Regex.Matches(Filter, @"\(([^()&|!=]+)=([^()]*)\)");
            SearchResultCollection results = new SearchResultCollection();
            results.AddRange(Ldif.Entries()
                .Where(e => ((string)e["dn"][0]).EndsWith(root, StringComparison.OrdinalIgnoreCase))
                .Where(e => terms.Cast<Match>().All(t => e[t.Groups[1].Value].Any(v => string.Equals(v as string, t.Groups[2].Value, StringComparison.OrdinalIgnoreCase))))
                .Select(e => new SearchResult(e)));
            return results;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The results of FindAll, read whole from the LDIF file, so that Dispose has nothing to release.
    /// </summary>
    public class SearchResultCollection : List<SearchResult>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        private readonly PropertyCollection properties;

        internal SearchResult(PropertyCollection properties)
        {
            this.properties = properties;
        }

        public PropertyCollection Properties
        {
            get { return properties; }
        }
    }

    /// <summary>
    /// The directory of the domain this computer belongs to: the entries of the LDIF file that
    /// DOMAIN_LDIF names, the first one the domain's head, with "attr:: base64" for binary values.
    /// </summary>
    internal static class Ldif
    {
        internal static List<PropertyCollection> Entries()
        {
            string file = Environment.GetEnvironmentVariable("DOMAIN_LDIF");
            if (string.IsNullOrEmpty(file))
                throw new InvalidOperationException("This computer does not belong to a domain.");
            List<PropertyCollection> entries = new List<PropertyCollection>();
            foreach (string line in File.ReadAllLines(file))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0 || line.StartsWith("#"))
                    continue;
                string name = line.Substring(0, colon);
                if (name == "dn")
                    entries.Add(new PropertyCollection());
                if (line.Length > colon + 1 && line[colon + 1] == ':')
                    entries[entries.Count - 1][name].Add(Convert.FromBase64String(line.Substring(colon + 2).Trim()));
                else
                    entries[entries.Count - 1][name].Add(line.Substring(colon + 1).Trim());
            }
            return entries;
        }
    }
}

namespace System.DirectoryServices.ActiveDirectory
{
    public class Domain
    {
        private readonly PropertyCollection head;

        private Domain(PropertyCollection head)
        {
            this.head = head;
        }

        /// <summary>
        /// Throws when the computer belongs to no domain.
        /// </summary>
        public static Domain GetComputerDomain()
        {
            return new Domain(Ldif.Entries()[0]);
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry("LDAP://" + head["dn"][0], head);
        }
    }
}
