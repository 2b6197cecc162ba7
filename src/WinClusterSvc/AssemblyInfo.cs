using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("WinClusterSvc.Tests")]
