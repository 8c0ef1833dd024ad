// Stand-in for the Windows Script Host COM interop types that PlatformHelper.CreateShortcut uses.
// Only Windows can create them: under Mono, which has no COM, Marshal.GetTypeFromCLSID throws
// before these are reached, so no shortcut is made there.
namespace IWshRuntimeLibrary
{
    public interface WshShell
    {
        object CreateShortcut(string PathLink);
    }

    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        int WindowStyle { get; set; }
        string Description { get; set; }
        string IconLocation { get; set; }
        void Save();
    }
}
