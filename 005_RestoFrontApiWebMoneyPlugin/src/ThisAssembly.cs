#pragma warning disable
using System;


[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.5.107.25444")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
[System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
internal static class ThisAssembly {
    
    /// <summary>
    /// The commit ID for the source currently compiled.
    /// </summary>
    internal const string GitCommitId = "224ac5a0a79279437d1dc4201b02ccd3d81b8eb9";
    
    /// <summary>
    /// The date of the commit at HEAD.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(639166976450000000L, System.DateTimeKind.Utc);
    
    /// <summary>
    /// The assembly version (with git height) of the assembly.
    /// </summary>
    internal const string AssemblyFileVersion = "1.0.9.8778";
    
    /// <summary>
    /// The assembly informational version (including git height).
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.9+224ac5a0a7";
    
    /// <summary>
    /// The assembly title.
    /// </summary>
    internal const string AssemblyTitle = "Resto.Front.Api.WebMoneyPlugin";
    
    /// <summary>
    /// The name assembly name.
    /// </summary>
    internal const string AssemblyName = "Resto.Front.Api.WebMoneyPlugin";
    
    /// <summary>
    /// The value of the MSBuild $(Version) property.
    /// </summary>
    internal const string AssemblyVersion = "1.0.0.0";
    
    /// <summary>
    /// The value of the MSBuild $(PublicRelease) property.
    /// </summary>
    internal const bool IsPublicRelease = true;
    
    /// <summary>
    /// The value of the MSBuild $(IsPrerelease) property.
    /// </summary>
    internal const bool IsPrerelease = false;
    
    /// <summary>
    /// The name of the MSBuild $(RootNamespace) property.
    /// </summary>
    internal const string RootNamespace = "Resto.Front.Api.WebMoneyPlugin_uq1qs5su_wpftmp";
    
    /// <summary>
    /// The value of the MSBuild $(Configuration) property.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
}
