/*
 * Builds a display string from the entry assembly's informational version.
 */
using System;
using System.Windows;
using System.Reflection;

namespace Launcher
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string ProductVersionString
        {
            get
            {
                // GetEntryAssembly reads the assembly that started the process, which is not
                // necessarily this one.
                var attribute = Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(System.Reflection.AssemblyInformationalVersionAttribute));
                var aiva = attribute as AssemblyInformationalVersionAttribute;
                // An informational version of 9.1.0 yields "v9.1.0".
                return $"v{aiva.InformationalVersion}";
            }

        }
    }
}
