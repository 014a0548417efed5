using System;

/// <summary>
/// Provides information about this specific assembly that non-static members of the <see cref="System.Reflection.Assembly"/> class cannot.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    /// <summary>
    /// Being const, these values are copied into any assembly reading them at build, so such
    /// callers must be rebuilt to see a change.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "1.3.3.51333";
    internal const string AssemblyInformationalVersion = "1.3.3+c8859ee31a";
    internal const string AssemblyName = "Brarovo.Front.Api.TallaRel";
    internal const string AssemblyTitle = "Brarovo.Front.Api.TallaRel";
    /// <summary>
    /// AssemblyVersion keeps zero build and revision parts, unlike the file version, so assembly
    /// binding does not change on every build.
    /// </summary>
    internal const string AssemblyVersion = "1.3.0.0";
    internal const string GitCommitId = "c8859ee31af5b95af4345fd70d95cfe2871fc020";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "Brarovo.Front.Api.TallaRel";

    /// <summary>
    /// Gets the Git commit date helper
    /// </summary>
    internal static readonly DateTime GitCommitAuthorDate = new DateTime(639156447640000000L, DateTimeKind.Utc);
    /// <summary>
    /// Gets the Git commit date helper
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(639156448540000000L, DateTimeKind.Utc);

}
