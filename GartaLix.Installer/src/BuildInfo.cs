namespace GartaLix.Installer {
    internal static partial class BuildInfo {
        internal const string Version = "1.0.1";
        // PayloadHash, the SHA-256 hex of the embedded helper, must change whenever the payload
        // changes: the build writes it from the embedded file (Setup.csproj, EmbedHelper).
    }
}
