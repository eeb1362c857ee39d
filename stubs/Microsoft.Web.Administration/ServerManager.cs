// Stand-in for IIS's configuration API (Microsoft.Web.Administration), which these machines lack.
// It reads and writes applicationHost.config and administration.config in $INETSRV/config, the
// folder that stands for Windows' system32\inetsrv, with only the members that the programs call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private readonly string configFolder = Path.Combine(Environment.GetEnvironmentVariable("INETSRV"), "config");
        private Configuration administration;
        private Configuration applicationHost;

        public Configuration GetAdministrationConfiguration()
        {
            return administration ?? (administration = new Configuration(Path.Combine(configFolder, "administration.config")));
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return applicationHost ?? (applicationHost = new Configuration(Path.Combine(configFolder, "applicationHost.config")));
        }

        public ConfigurationElementCollectionBase<Site> Sites
        {
            get
            {
                Configuration config = GetApplicationHostConfiguration();
                return new ConfigurationElementCollectionBase<Site>(
                    config.Document.Root.Element("system.applicationHost").Element("sites").Elements("site").Select(e => new Site(e, config)), "name");
            }
        }

        /// <summary>
        /// Writes back each file whose configuration changed; nothing is written before this call.
        /// </summary>
        public void CommitChanges()
        {
            foreach (Configuration config in new[] { administration, applicationHost })
            {
                if (config != null && config.Changed)
                {
                    config.Document.Save(config.FileName);
                    config.Changed = false;
                }
            }
        }

        public void Dispose()
        {
        }
    }

    public class Configuration
    {
        internal readonly string FileName;
        internal readonly XDocument Document;
        internal bool Changed;

        internal Configuration(string fileName)
        {
            FileName = fileName;
            Document = XDocument.Load(fileName);
        }

        public ConfigurationSection GetSection(string sectionPath)
        {
            return GetSection(sectionPath, null);
        }

        /// <summary>
        /// Returns the section set at the root or inside the location locationPath, an empty one
        /// where the file has none; "configPaths" lists the locations and the sections set there.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            if (sectionPath == "configPaths")
            {
                XElement configPaths = new XElement("configPaths");
                foreach (XElement location in Document.Root.Elements("location"))
                {
                    XElement configPath = new XElement("add", new XAttribute("locationPath", (string)location.Attribute("path")));
                    foreach (XElement element in location.Descendants())
                    {
                        string name = string.Join("/", element.AncestorsAndSelf().TakeWhile(e => e != location).Reverse().Select(e => e.Name.LocalName));
                        if (IsDeclared(name))
                            configPath.Add(new XElement("add", new XAttribute("name", name)));
                    }
                    configPaths.Add(configPath);
                }
                return new ConfigurationSection(configPaths, this);
            }

            if (!IsDeclared(sectionPath))
                throw new InvalidOperationException("The configuration section '" + sectionPath + "' cannot be read because it is missing a section declaration in " + FileName + ".");

            XElement section = Document.Root;
            if (locationPath != null)
            {
                section = Document.Root.Elements("location").FirstOrDefault(e => (string)e.Attribute("path") == locationPath);
                if (section == null)
                    Document.Root.Add(section = new XElement("location", new XAttribute("path", locationPath)));
            }
            foreach (string name in sectionPath.Split('/'))
                section = ConfigurationElement.Child(section, name);
            return new ConfigurationSection(section, this);
        }

        /// <summary>
        /// A section is declared in configSections by a section inside one sectionGroup for each
        /// part of its path.
        /// </summary>
        private bool IsDeclared(string sectionPath)
        {
            string[] names = sectionPath.Split('/');
            XElement declaration = Document.Root.Element("configSections");
            for (int i = 0; declaration != null && i < names.Length; i++)
                declaration = declaration.Elements(i < names.Length - 1 ? "sectionGroup" : "section").FirstOrDefault(e => (string)e.Attribute("name") == names[i]);
            return declaration != null;
        }
    }

    public class ConfigurationElement
    {
        internal readonly XElement Element;
        internal readonly Configuration Config;

        internal ConfigurationElement(XElement element, Configuration config)
        {
            Element = element;
            Config = config;
        }

        public object this[string attributeName]
        {
            // Values come back as the attribute's text, or null where the attribute is not set,
            // unlike Microsoft.Web.Administration, which gives values typed by the schema (bool
            // for enabled, for example) and schema defaults for unset attributes.
            get { return (string)Element.Attribute(attributeName); }
        }

        public ConfigurationAttributeCollection Attributes
        {
            get { return new ConfigurationAttributeCollection(this); }
        }

        public ConfigurationChildElementCollection ChildElements
        {
            get { return new ConfigurationChildElementCollection(this); }
        }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(this);
        }

        public void SetAttributeValue(string attributeName, object value)
        {
            Element.SetAttributeValue(attributeName, value);
            Config.Changed = true;
        }

        internal static XElement Child(XElement parent, string name)
        {
            XElement child = parent.Element(name);
            if (child == null)
                parent.Add(child = new XElement(name));
            return child;
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element, Configuration config) : base(element, config)
        {
        }
    }

    public class ConfigurationAttribute
    {
        public object Value { get; internal set; }
    }

    public class ConfigurationAttributeCollection
    {
        private readonly ConfigurationElement owner;

        internal ConfigurationAttributeCollection(ConfigurationElement owner)
        {
            this.owner = owner;
        }

        public ConfigurationAttribute this[string name]
        {
            get { return new ConfigurationAttribute { Value = owner[name] }; }
        }
    }

    public class ConfigurationChildElementCollection
    {
        private readonly ConfigurationElement owner;

        internal ConfigurationChildElementCollection(ConfigurationElement owner)
        {
            this.owner = owner;
        }

        public ConfigurationElement this[string elementName]
        {
            get { return new ConfigurationElement(ConfigurationElement.Child(owner.Element, elementName), owner.Config); }
        }
    }

    /// <summary>
    /// The add children of an element.
    /// </summary>
    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(ConfigurationElement owner) : base(owner.Element, owner.Config)
        {
        }

        public int Count
        {
            get { return Element.Elements("add").Count(); }
        }

        public void Clear()
        {
            Element.Elements("add").Remove();
            Config.Changed = true;
        }

        public ConfigurationElement CreateElement(string elementTypeName)
        {
            return new ConfigurationElement(new XElement(elementTypeName), Config);
        }

        public ConfigurationElement Add(ConfigurationElement element)
        {
            Element.Add(element.Element);
            Config.Changed = true;
            return element;
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            return Element.Elements("add").Select(e => new ConfigurationElement(e, Config)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ConfigurationElementCollectionBase<T> where T : ConfigurationElement
    {
        private readonly List<T> items;
        private readonly string key;

        internal ConfigurationElementCollectionBase(IEnumerable<T> items, string key)
        {
            this.items = items.ToList();
            this.key = key;
        }

        public T this[int index]
        {
            get { return items[index]; }
        }

        public T this[string name]
        {
            get { return items.Find(e => (string)e[key] == name); }
        }
    }

    public class Site : ConfigurationElement
    {
        internal Site(XElement element, Configuration config) : base(element, config)
        {
        }

        public ConfigurationElementCollectionBase<Application> Applications
        {
            get { return new ConfigurationElementCollectionBase<Application>(Element.Elements("application").Select(e => new Application(e, Config)), "path"); }
        }
    }

    public class Application : ConfigurationElement
    {
        internal Application(XElement element, Configuration config) : base(element, config)
        {
        }

        public ConfigurationElementCollectionBase<VirtualDirectory> VirtualDirectories
        {
            get { return new ConfigurationElementCollectionBase<VirtualDirectory>(Element.Elements("virtualDirectory").Select(e => new VirtualDirectory(e, Config)), "path"); }
        }
    }

    public class VirtualDirectory : ConfigurationElement
    {
        internal VirtualDirectory(XElement element, Configuration config) : base(element, config)
        {
        }

        public string PhysicalPath
        {
            get { return (string)this["physicalPath"]; }
        }
    }
}
