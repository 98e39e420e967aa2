#pragma warning disable
[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.133.12845")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The informational version string of the assembly.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.2.42+4e1877e767";

    /// <summary>
    /// The version string from the assembly file version attribute.
    /// May be defined independent of <see cref="AssemblyVersion"/>.
    /// </summary>
    internal const string AssemblyFileVersion = "1.2.42.19992";

    /// <summary>
    /// A version string that is always just the Major.Minor.Build.Revision string.
    /// </summary>
    internal const string AssemblyVersion = "1.2.0.0";

    /// <summary>
    /// The git commit ID of the source code from which the assembly was built.
    /// </summary>
    internal const string GitCommitId = "4e1877e767bc01bcc9f12c56baa19bf7e9c1c2b7";

    /// <summary>
    /// The committer UTC timestamp of the git commit ID of the source code from which the assembly was built.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(639005434530000000, System.DateTimeKind.Utc);

    /// <summary>
    /// The value of the $(Configuration) property at build time.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The value of the $(RootNamespace) property at build time.
    /// </summary>
    internal const string RootNamespace = "Resto.Front.Api.SberbankPlugin";

    /// <summary>
    /// The value of the $(AssemblyTitle) property at build time.
    /// </summary>
    internal const string AssemblyTitle = "Resto.Front.Api.SberbankPlugin";

    /// <summary>
    /// The value of the $(AssemblyName) property at build time.
    /// </summary>
    internal const string AssemblyName = "Resto.Front.Api.SberbankPlugin";

    /// <summary>
    /// The value of the $(PublicRelease) property at build time.
    /// </summary>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// The value of the $(NBGV_IsPrerelease) property at build time.
    /// </summary>
    internal const bool IsPrerelease = false;
}
