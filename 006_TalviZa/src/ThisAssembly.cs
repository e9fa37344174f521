#pragma warning disable
// Filename: ThisAssembly.cs
using System;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using global::System.CodeDom.Compiler;

/// <summary>Provides easy access to commonly needed information about this assembly's versioning.</summary>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>Gets the configuration this assembly was built with.</summary>
    internal const string AssemblyConfiguration = "Release";
    /// <summary>Gets the version number for the file, without the git commit ID.</summary>
    internal const string AssemblyFileVersion = "1.0.3.45108";
    /// <summary>The version number with the git commit ID, that typically appears in informational version displays.</summary>
    internal const string AssemblyInformationalVersion = "1.0.3+b0341c9927";
    /// <summary>Gets the simple name of the assembly.</summary>
    internal const string AssemblyName = "Resto.Front.Api.TalviZa";
    /// <summary>Gets the name of the product this assembly is a part of, if any.</summary>
    internal const string AssemblyTitle = "Resto.Front.Api.TalviZa";
    /// <summary>The version number prior to any source control information appended.</summary>
    internal const string AssemblyVersion = "1.0.0.0";
    /// <summary>Gets the full commit ID used to build this assembly.</summary>
    internal const string GitCommitId = "b0341c9927ccfae8698bcce06786deac952f4905";
    /// <summary>
    /// Gets a value indicating whether the source code was built with any modifications in the working tree.
    /// </summary>
    internal const bool IsPrerelease = false;
    /// <summary>
    /// Gets a value indicating whether this assembly was built from a source code snapshot from a build server.
    /// </summary>
    internal const bool IsPublicRelease = true;
    /// <summary>Gets the root namespace for this project.</summary>
    internal const string RootNamespace = "Resto.Front.Api.TalviZa";
    /// <summary>Gets the timestamp this Git commit was authored.</summary>
    internal static readonly DateTime GitCommitAuthorDate = new DateTime(639119225560000000L, DateTimeKind.Utc);
    /// <summary>Gets the timestamp this Git commit was committed.</summary>
    internal static readonly DateTime GitCommitDate = new DateTime(639119225560000000L, DateTimeKind.Utc);
}
