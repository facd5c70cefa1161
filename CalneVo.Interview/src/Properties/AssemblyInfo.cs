using System.Reflection;
using System.Windows;

[assembly: AssemblyVersion("2.6.182.30068")]
[assembly: AssemblyFileVersion("2.6.182.30068")]
[assembly: AssemblyInformationalVersion("9.1.0")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
