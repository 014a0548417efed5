#pragma warning disable

[global::System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static partial class ThisAssembly
{
    /// <summary>
    /// The part after the plus sign matches the start of GitCommitId.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.6.1+c60df2da11";
    /// <summary>
    /// AssemblyVersion has zero in its last two parts, while AssemblyFileVersion carries a build
    /// number in its last part.
    /// </summary>
    internal const string AssemblyVersion = "1.6.0.0";
    internal const string AssemblyFileVersion = "1.6.1.50701";
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyTitle = "Brarovo.Front.Api.TallaRel";
    internal const string RootNamespace = "Brarovo.Front.Api.TallaRel";
    internal const string AssemblyName = "Brarovo.Front.Api.TallaRel";
    internal const string GitCommitId = "c60df2da11d3a0dbb7f5797cba943db71840f9af";
    /// <summary>
    /// Both dates are built from the same tick count with UTC kind, so they compare equal.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639298931980000000, global::System.DateTimeKind.Utc);
    internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639298931980000000, global::System.DateTimeKind.Utc);
    /// <summary>
    /// Release build flags: not a prerelease, and marked public.
    /// </summary>
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
}
