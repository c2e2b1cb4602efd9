using System.Reflection;

[assembly: AssemblyTitle("Cash Desk")]
[assembly: AssemblyCompany("Torvozo")]
[assembly: AssemblyProduct("Cash Desk")]
[assembly: AssemblyCopyright("Copyright © Torvozo")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CashDesk.Tests")]
