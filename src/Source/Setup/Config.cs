namespace BraneVia
{
    // Set at build time: UNINSTALLER by src/Uninstall/Uninstall.csproj, QA by -p:Qa=true.
    internal static class Config
    {
#if UNINSTALLER
        public static readonly bool IsUninstaller = true;
#else
        public static readonly bool IsUninstaller = false;
#endif
#if QA
        public static readonly bool IsQa = true;
#else
        public static readonly bool IsQa = false;
#endif
    }
}
