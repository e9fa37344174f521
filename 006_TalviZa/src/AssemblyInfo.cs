using System.Reflection;

[assembly: AssemblyDescription("Alronor ")]
[assembly: AssemblyCompany("Выбери Callavia")]
[assembly: AssemblyProduct("Resto.Front.Api.TalviZa")]
[assembly: AssemblyCopyright("Copyright © 2024")]
[assembly: AssemblyTrademark("Выбери Callavia")]
[assembly: AssemblyCulture("")]

[assembly: AssemblyVersion("1.0.0.0")]
