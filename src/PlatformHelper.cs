/*
 * Windows helpers: one launches an executable through the kernel32 WinExec call and then ends the
 * current process. The other writes a .lnk shortcut through the WshShell COM object.
 */
using System.Runtime.InteropServices;
using System.IO;

namespace AOODownloader.UpdateUtils
{
    public static class PlatformHelper
    {
        [DllImport("kernel32.dll")]
        public static extern int WinExec(string exeName, int operType);

        public static bool OpenExecutable(string exePath)
        {
            if (File.Exists(exePath))
            {
                // The path is quoted so spaces in it are not split into arguments; show flag 1
                // opens a normal window.
                WinExec($"\"{exePath}\"", 1);
                // The current process exits right after launching, so a caller only ever sees the
                // false result for a missing file.
                System.Environment.Exit(0);
                return true;
            }

            return false;
        }

        public static void CreateShortcut(string directory, string shortcutName, string targetPath, string description = null, string iconLocation = null)
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string shortcutPath = Path.Combine(directory, shortcutName + ".lnk");
            // The CLSID is resolved to a COM type and instantiated as WshShell, whose
            // CreateShortcut returns the shortcut object.
            System.Type shellType = System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(new System.Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
            IWshRuntimeLibrary.WshShell shell = (IWshRuntimeLibrary.WshShell)System.Activator.CreateInstance(shellType);
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);//创建快捷方式对象
            shortcut.TargetPath = targetPath;//指定目标路径
            shortcut.WorkingDirectory = System.IO.Path.GetDirectoryName(targetPath); //设置起始位置
            shortcut.WindowStyle = 1; //设置运行方式，默认为常规窗口
            shortcut.Description = description;//设置备注
            shortcut.IconLocation = string.IsNullOrEmpty(iconLocation) ? targetPath : iconLocation; //设置图标路径
            shortcut.Save();
        }
    }
}
