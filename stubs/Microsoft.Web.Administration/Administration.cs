// Stand-in for Microsoft.Web.Administration, the managed view of an IIS server's configuration.
// There is no IIS on this machine: a ServerManager sees no sites, configuration sections are plain
// attribute bags, and no element defines a method. Only the members the project calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        /// <summary>
        /// One static list serves every ServerManager, and it starts empty, so no site is found
        /// unless code adds one; the real class reads the sites from the IIS configuration.
        /// </summary>
        private static readonly SiteCollection LocalSites = new SiteCollection();

        public SiteCollection Sites
        {
            get { return LocalSites; }
        }

        /// <summary>
        /// serverName is ignored and the new manager sees the same shared local list, where the
        /// real OpenRemote connects to the named server's configuration.
        /// </summary>
        public static ServerManager OpenRemote(string serverName)
        {
            return new ServerManager();
        }

        public void Dispose()
        {
        }
    }

    public class ConfigurationAttribute
    {
        public ConfigurationAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public object Value { get; set; }

        public override string ToString()
        {
            return Convert.ToString(Value);
        }
    }

    public class ConfigurationAttributeCollection
    {
        private readonly Dictionary<string, ConfigurationAttribute> items = new Dictionary<string, ConfigurationAttribute>(StringComparer.OrdinalIgnoreCase);

        public ConfigurationAttribute this[string name]
        {
            get
            {
                ConfigurationAttribute a;
                if (!items.TryGetValue(name, out a))
                    items[name] = a = new ConfigurationAttribute(name);
                return a;
            }
        }
    }

    public class ConfigurationMethod
    {
        /// <summary>No element defines a method, so none is made (nor an instance run).</summary>
        private ConfigurationMethod()
        {
        }

        public ConfigurationMethodInstance CreateInstance()
        {
            return new ConfigurationMethodInstance();
        }
    }

    public class ConfigurationMethodInstance
    {
        internal ConfigurationMethodInstance()
        {
            Input = new ConfigurationElement();
            Output = new ConfigurationElement();
        }

        public ConfigurationElement Input { get; private set; }
        public ConfigurationElement Output { get; private set; }

        public void Execute()
        {
        }
    }

    public class ConfigurationMethodCollection
    {
        public ConfigurationMethod this[string name]
        {
            // In this stub every method lookup throws InvalidOperationException, so CreateInstance
            // and Execute are never reached; a real IIS element offers the methods its schema
            // defines.
            get { throw new InvalidOperationException("Method " + name + " is not defined on this element"); }
        }
    }

    public class ConfigurationElement
    {
        private ConfigurationElementCollection collection;

        public ConfigurationElement()
        {
            Attributes = new ConfigurationAttributeCollection();
            Methods = new ConfigurationMethodCollection();
        }

        public ConfigurationAttributeCollection Attributes { get; private set; }
        public ConfigurationMethodCollection Methods { get; private set; }

        public object this[string attributeName]
        {
            get { return Attributes[attributeName].Value; }
            set { Attributes[attributeName].Value = value; }
        }

        public ConfigurationElementCollection GetCollection()
        {
            return collection ?? (collection = new ConfigurationElementCollection());
        }
    }

    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        private readonly List<ConfigurationElement> items = new List<ConfigurationElement>();

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
    }

    public class Configuration
    {
        private readonly Dictionary<string, ConfigurationSection> sections = new Dictionary<string, ConfigurationSection>();

        public ConfigurationSection GetSection(string sectionPath)
        {
            ConfigurationSection s;
            if (!sections.TryGetValue(sectionPath, out s))
                sections[sectionPath] = s = new ConfigurationSection();
            return s;
        }
    }

    public class VirtualDirectory
    {
        public string Path { get; set; }
        public string PhysicalPath { get; set; }
    }

    public class VirtualDirectoryCollection : List<VirtualDirectory>
    {
        public VirtualDirectory this[string path]
        {
            get
            {
                var dir = this.FirstOrDefault(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
                if (dir == null)
                    throw new KeyNotFoundException("No virtual directory " + path);
                return dir;
            }
        }
    }

    public class Application : ConfigurationElement
    {
        public Application()
        {
            VirtualDirectories = new VirtualDirectoryCollection();
        }

        public string Path { get; set; }
        public VirtualDirectoryCollection VirtualDirectories { get; private set; }
    }

    public class Binding
    {
        public string Protocol { get; set; }
        public IPEndPoint EndPoint { get; set; }
    }

    public class Site
    {
        private readonly Configuration configuration = new Configuration();

        public Site()
        {
            Applications = new List<Application>();
            Bindings = new List<Binding>();
        }

        public string Name { get; set; }
        public List<Application> Applications { get; private set; }
        public List<Binding> Bindings { get; private set; }

        public Configuration GetWebConfiguration()
        {
            return configuration;
        }
    }

    public class SiteCollection : List<Site>
    {
        public Site this[string name]
        {
            get { return this.FirstOrDefault(s => s.Name == name); }
        }
    }
}
