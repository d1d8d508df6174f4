namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>
    /// Holds where extensions are found and where they are unpacked.
    /// </summary>
    public static class ExtensionsManager
    {
        public static string ExtensionsPath { get; private set; }
        public static string ExtensionsTempPath { get; private set; }

        public static void SetEnvironmentConfiguration(string extensionsPath, string extensionsTempPath)
        {
            ExtensionsPath = extensionsPath;
            ExtensionsTempPath = extensionsTempPath;
        }
    }
}
