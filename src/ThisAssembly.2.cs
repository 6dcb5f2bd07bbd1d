using System;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Provides programmatic access to the assembly version.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The semantic version of this assembly and any resources it contains.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.9+a97e91529a";
    /// <summary>
    /// The build configuration used to build this assembly.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    /// <summary>
    /// The major, minor, and build components of the version of this assembly and any resources it contains.
    /// </summary>
    internal const string AssemblyFileVersion = "1.0.9.43390";
    /// <summary>
    /// The git commit ID of the source code last used to build the assembly.
    /// </summary>
    internal const string GitCommitId = "a97e91529af2095e6aeeb1719456110fedee660c";
    /// <summary>
    /// The author date (in UTC) of the commit returned by <see cref="GitCommitId"/>.
    /// </summary>
    internal static readonly DateTime GitCommitAuthorDate = new DateTime(639131310270000000L, DateTimeKind.Utc);
    /// <summary>
    /// The commit date (in UTC) of the commit returned by <see cref="GitCommitId"/>.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(639131310270000000L, DateTimeKind.Utc);
    /// <summary>
    /// The name of the assembly.
    /// </summary>
    internal const string AssemblyName = "Resto.Front.Api.ZennoRa";
    /// <summary>
    /// The title of the project the assembly was built from.
    /// </summary>
    internal const string AssemblyTitle = "Resto.Front.Api.ZennoRa";
    /// <summary>
    /// The version of the assembly and any resources it contains as specified in source control (unmodified by the build).
    /// </summary>
    internal const string AssemblyVersion = "1.0.0.0";
    /// <summary>
    /// The pre-release status of the assembly based on the version.json height.
    /// </summary>
    internal const bool IsPrerelease = false;
    /// <summary>
    /// Whether this build was built from the public/official Git repository.
    /// </summary>
    internal const bool IsPublicRelease = true;
    /// <summary>
    /// The root namespace for the project the assembly was built from.
    /// </summary>
    internal const string RootNamespace = "Resto.Front.Api.ZennoRa";
}
