using System.Runtime.CompilerServices;

// The project file asks for this too, but it writes no assembly info (GenerateAssemblyInfo is off).
[assembly: InternalsVisibleTo("Sdk.Tests")]
