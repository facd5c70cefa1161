// Stand-in for Microsoft.Web.Administration, the managed view of an IIS server's configuration.
// There is no IIS on this machine: a ServerManager sees the sites held in this process (none
// unless added), configuration sections are plain attribute bags, and a method runs only the
// action its element was given. Only the members the project calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private static readonly SiteCollection LocalSites = new SiteCollection();

        public SiteCollection Sites
        {
            get { return LocalSites; }
        }

        /// <summary>Only this machine can be managed: any other server name is refused.</summary>
        public static ServerManager OpenRemote(string serverName)
        {
            if (!string.Equals(serverName, Environment.MachineName, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(serverName, "localhost", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Cannot connect to server " + serverName);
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
        private readonly Action<ConfigurationMethodInstance> action;

        public ConfigurationMethod(string name, Action<ConfigurationMethodInstance> action)
        {
            Name = name;
            this.action = action;
        }

        public string Name { get; private set; }

        public ConfigurationMethodInstance CreateInstance()
        {
            return new ConfigurationMethodInstance(action);
        }
    }

    public class ConfigurationMethodInstance
    {
        private readonly Action<ConfigurationMethodInstance> action;

        internal ConfigurationMethodInstance(Action<ConfigurationMethodInstance> action)
        {
            this.action = action;
            Input = new ConfigurationElement();
            Output = new ConfigurationElement();
        }

        public ConfigurationElement Input { get; private set; }
        public ConfigurationElement Output { get; private set; }

        public void Execute()
        {
            action(this);
        }
    }

    public class ConfigurationMethodCollection
    {
        private readonly Dictionary<string, ConfigurationMethod> items = new Dictionary<string, ConfigurationMethod>();

        public ConfigurationMethod this[string name]
        {
            get
            {
                ConfigurationMethod m;
                if (!items.TryGetValue(name, out m))
                    throw new InvalidOperationException("Method " + name + " is not defined on this element");
                return m;
            }
        }

        public void Add(ConfigurationMethod method)
        {
            items[method.Name] = method;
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

        public void Add(ConfigurationElement element)
        {
            items.Add(element);
        }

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
