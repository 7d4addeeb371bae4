namespace BRIVIREX {
    /// <summary>
    /// Const values are embedded into callers when they compile, so callers must be rebuilt after
    /// changes.
    /// </summary>
    internal static class AppConst {
        public const string AppKey = "ai47socks5";
        public const string VersionName = "1.1.0";
        /// <summary>
        /// Integer counterpart to the dotted VersionName string.
        /// </summary>
        public const int VersionCode = 4;
    }
}
