using System.Reflection;
using System.Runtime.CompilerServices;
using System.Resources;
using System.Windows;
[assembly: AssemblyVersion("2.6.182.30068")]
[assembly: AssemblyFileVersion("2.6.182.30068")]
[assembly: AssemblyInformationalVersion("9.1.0")]
[assembly: ThemeInfo(
    ResourceDictionaryLocation.None, //where theme specific resource dictionaries are located
                                     //(used if a resource is not found in the page,
                                     // or application resource dictionaries)
    ResourceDictionaryLocation.SourceAssembly //where the generic resource dictionary is located
                                              //(used if a resource is not found in the page,
                                              // app, or any theme specific resource dictionaries)
)]
