/// <summary>
/// Holds build metadata as compile-time constants, which C# copies into each calling site, plus two
/// UTC commit timestamps held as static readonly fields.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
internal static class ThisAssembly {
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "1.0.28.39143";
    /// <summary>
    /// The part after '+' matches the first ten characters of GitCommitId.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.28+98e73be3e7";
    internal const string AssemblyName = "Resto.Front.Api.ZennoRa";
    internal const string AssemblyTitle = "Resto.Front.Api.ZennoRa";
    /// <summary>
    /// This differs from AssemblyFileVersion, which carries the full build number.
    /// </summary>
    internal const string AssemblyVersion = "1.0.0.0";
    internal const string GitCommitId = "98e73be3e7eaa8d397e9f908ca65fde70278ace2";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "Resto.Front.Api.ZennoRa";

    /// <summary>
    /// DateTime cannot be const, so it is built from a raw tick count with UTC kind; GitCommitDate
    /// below uses the same ticks.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639312886020000000L, global::System.DateTimeKind.Utc);
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639312886020000000L, global::System.DateTimeKind.Utc);
}
