namespace GartaLix.Installer {
    internal static class BuildInfo {
        internal const string Version = "1.0.1";
        /// <summary>
        /// This is the SHA-256 hex of the embedded helper and must change whenever the payload
        /// changes.
        /// </summary>
        internal const string PayloadHash = "16fa29b2a4a37d1d330e41d944326c80c3da8c25d46854f504fdf07489316720";
    }
}
