using System.Reflection;
using System.Runtime.CompilerServices;

// General information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyVersion("1.0.16.474")]
// "Informational version" is what the user sees
[assembly: AssemblyInformationalVersion("1.0.16.474")]
[assembly: InternalsVisibleTo("IxreLix.Tests")]
