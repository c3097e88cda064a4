/*
 * Removes an installed application from a Windows machine in a fixed sequence, run from Main. It
 * force-stops the related processes and reads the install folder from the SetupInfo key under
 * HKLM, checking the 32-bit registry view on 64-bit systems before the native one. It then removes
 * taskbar pins, desktop shortcuts and Start Menu entries. Next it empties the install folder
 * except for the uninstaller itself and deletes the application's registry keys. Finally it hands
 * off to a delayed cmd.exe command that deletes the uninstaller once this process has exited. The
 * path is read before the keys are deleted because it is stored inside those keys.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text;

namespace uninstall
{
    class Program
    {
        private static String CurrentDirectory = System.Environment.CurrentDirectory;
        /// <summary>
        /// Used by deleteTask to run the TaskbarunPin shell verb on a pinned item; the returned
        /// handle is not checked.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "ShellExecute")]
        
        public static extern IntPtr ShellExecute(
            IntPtr hwnd,
            String lpOperation,
            String lpFile,
            String lpParameters,
            String lpDirectory,
            ShowCommands nShowCmd
        );
        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IntPtr LoadLibrary(String libraryName);
        [DllImport("user32", CharSet = CharSet.Auto, SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);
        [DllImport("kernel32.dll", EntryPoint = "WinExec")]
        public static extern uint WinExec(string lpCmdLine, uint uCmdShow);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ShowWindow(IntPtr hWnd, uint nCmdShow);
        [DllImport("User32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Win32 show-window codes passed to ShellExecute; several names share one value (1, 3 and
        /// 11), and only SW_SHOW is passed in this class.
        /// </summary>
        public enum ShowCommands : int
        {
            SW_HIDE = 0,
            SW_SHOWNORMAL = 1,
            SW_NORMAL = 1,
            SW_SHOWMINIMIZED = 2,
            SW_SHOWMAXIMIZED = 3,
            SW_MAXIMIZE = 3,
            SW_SHOWNOACTIVATE = 4,
            SW_SHOW = 5,
            SW_MINIMIZE = 6,
            SW_SHOWMINNOACTIVE = 7,
            SW_SHOWNA = 8,
            SW_RESTORE = 9,
            SW_SHOWDEFAULT = 10,
            SW_FORCEMINIMIZE = 11,
            SW_MAX = 11
        }

        private static void Main(string[] args)
        {
            // Processes are killed first so their executables and open files are not locked when
            // the install folder is emptied; /T also ends child processes of each image.
            execProcess("taskkill", "/F /IM Zaltemex.exe /T");
            execProcess("taskkill", "/F /IM adb.exe /T");
            execProcess("taskkill", "/F /IM ZaltemexUpdater.exe /T");
            execProcess("taskkill", "/F /IM ZaltemexDownloader.exe /T");
            execProcess("taskkill", "/F /IM UpdatePackage.exe /T");

            // An empty result means the key, SetupInfo or the InstallPath value was missing in
            // that view, so the native SOFTWARE view is tried next.
            string AppPath = getAppPath("SOFTWARE\\WOW6432Node", "Zaltemex");
            if (string.Empty.Equals(AppPath))
            {
                AppPath = getAppPath("SOFTWARE", "Zaltemex");
            }
            if (!string.Empty.Equals(AppPath))
            {
                // Collapses doubled separators in the stored value, e.g. C:\\Apps\\X becomes
                // C:\Apps\X.
                AppPath = AppPath.Replace("\\\\", "\\");
            }
            
            deleteTask();
            deleteQuickLink();
            deleteStartMenu();
            //执行完其他操作后再删除自身文件
            if (!String.Empty.Equals(AppPath) && Directory.Exists(AppPath))
            {
                // Leaves the folder itself and the uninstaller file in place; they are handled
                // later by DeleteItself.
                deleteDir(AppPath);
            }
            // Both registry views and both Uninstall lists are cleared; deleteRegedit does nothing
            // where a key is absent, so running all four works on either architecture.
            deleteRegedit("SOFTWARE\\WOW6432Node", "Zaltemex");
            deleteRegedit("SOFTWARE", "Zaltemex");
            deleteRegedit("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "Zaltemex");
            deleteRegedit("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "Zaltemex");
            if (!String.Empty.Equals(AppPath))
            {
                // Runs last because the spawned command deletes this running executable after this
                // process has exited.
                DeleteItself(AppPath);
            }
        }

        /// <summary>
        /// Starts the command without a window and waits at most one second; if it is still running
        /// after that, the Process object is disposed without stopping it, and the exit code is
        /// never read.
        /// </summary>
        private static void execProcess(string cmd, string parameter)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = cmd;
                process.StartInfo.Arguments = parameter;
                process.StartInfo.UseShellExecute = false;    // 是否使用操作系统shell启动
                process.StartInfo.CreateNoWindow = true; // 不显示程序窗口
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                process.WaitForExit(1000);
            }
        }

        /// <summary>
        /// Deletes only the direct entries of srcPath: each subdirectory is removed recursively and
        /// each file singly, while any file whose name contains the uninstaller's name is kept. A
        /// failure on one entry is logged and the loop moves on, so a locked file does not stop the
        /// rest. The listing itself is taken outside the try, so an error reading srcPath
        /// propagates to the caller.
        /// </summary>
        private static void deleteDir(string srcPath)
        {
            DirectoryInfo dir = new DirectoryInfo(srcPath);
            FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();  //返回目录中所有文件和子目录
            foreach (FileSystemInfo i in fileinfo)
            {
                try
                {

                    if (i is DirectoryInfo)     //判断是否文件夹
                    {

                        DirectoryInfo subdir = new DirectoryInfo(i.FullName);
                        subdir.Delete(true);          //删除子目录和文件
                        Console.WriteLine("===========delete dir ====" + i.FullName);
                    }
                    else
                    {
                        if (i.Name.IndexOf("ZaltemexUninstall.exe") > -1)//先不删，避免删了ZaltemexUninstall.exe，后面的没法执行
                        {
                            continue;
                        }
                        else
                        {
                            File.Delete(i.FullName);      //删除指定文件
                            Console.WriteLine("===========delete dir ====" + i.FullName);
                        }
                    }
                }
                catch(Exception e) {
                    Console.WriteLine("===========delete dir failed====" + e.Message);
                    continue; }
            }
        }

        /// <summary>         
        /// 删除自己         
        /// </summary>         
        private static void DeleteItself(string appPath)
        {
            // Quotes are removed so the path cannot break the quoting around the Del argument.
            string safePath = appPath.Replace("\"", string.Empty);

            System.Diagnostics.ProcessStartInfo Info = new System.Diagnostics.ProcessStartInfo();
            // choice with default Y and a one-second timeout works as a pause, giving this process
            // time to exit and release its file before Del runs; for C:\Apps\X the Del target is
            // the uninstaller file directly inside C:\Apps\X.
            Info.Arguments = "/C choice /C Y /N /D Y /T 1 & Del \"" + safePath + "\\ZaltemexUninstall.exe\"";
            Info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            Info.CreateNoWindow = true;
            Info.FileName = "cmd.exe";
            System.Diagnostics.Process.Start(Info);
        }

        /// <summary>
        /// Removes the desktop shortcut under each of the three names; a missing shortcut is
        /// skipped.
        /// </summary>
        private static void deleteQuickLink() {
            string sDesktop = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);//桌面

            string ZaltemexLnk = sDesktop + "\\Zaltemex.lnk";
            if (System.IO.File.Exists(ZaltemexLnk))
            {
                System.IO.File.Delete(ZaltemexLnk);
            }
            string ZaltemexLnk_sc = sDesktop + "\\米卓同屏助手.lnk";
            if (System.IO.File.Exists(ZaltemexLnk_sc))
            {
                System.IO.File.Delete(ZaltemexLnk_sc);
            }
            string ZaltemexLnk_tw = sDesktop + "\\米卓鏡射助手.lnk";
            if (System.IO.File.Exists(ZaltemexLnk_tw))
            {
                System.IO.File.Delete(ZaltemexLnk_tw);
            }
        }

        private static void deleteStartMenu(){

            // Only the current user's Start Menu is searched.
            string sStartMenu = System.Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);//开始菜单
            string ZaltemexStartLnk = sStartMenu + "\\Zaltemex\\Zaltemex.lnk";
            if (System.IO.File.Exists(ZaltemexStartLnk))
            {
                System.IO.File.Delete(ZaltemexStartLnk);
            }
            string ZaltemexStartLnk_sc = sStartMenu + "\\米卓同屏助手.lnk";
            if (System.IO.File.Exists(ZaltemexStartLnk_sc))
            {
                System.IO.File.Delete(ZaltemexStartLnk_sc);
            }
            string ZaltemexStartLnk_tw = sStartMenu + "\\米卓鏡射助手.lnk";
            if (System.IO.File.Exists(ZaltemexStartLnk_tw))
            {
                System.IO.File.Delete(ZaltemexStartLnk_tw);
            }
            // The folder is deleted recursively, taking anything left in it along with the link
            // removed above.
            string ZaltemexStartLnk_dir = sStartMenu + "\\Zaltemex";
            if (System.IO.Directory.Exists(ZaltemexStartLnk_dir))
            {
                System.IO.Directory.Delete(ZaltemexStartLnk_dir, true);
            }
        }

        /// <summary>
        /// Unpins taskbar items through the shell verb instead of deleting the pinned .lnk files,
        /// and returns quietly when the pinned folder does not exist.
        /// </summary>
        private static void deleteTask()
        {
            string sTaskBar = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\TaskBar";//任务栏
            if (!System.IO.Directory.Exists(sTaskBar))
            {
                return;
            }
            DirectoryInfo dir = new DirectoryInfo(sTaskBar);
            FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();  //返回目录中所有文件和子目录
            foreach (FileSystemInfo i in fileinfo)
            {
                // Three name variants are matched: Zaltemex and the two localized product names.
                // Matching uses a substring test, so any pinned item whose name contains one of
                // them is unpinned.
                if (i.Name.IndexOf("Zaltemex") > -1 || i.Name.IndexOf("米卓同屏助手") > -1|| i.Name.IndexOf("米卓鏡射助手") > -1)
                {
                    ShellExecute(IntPtr.Zero, "TaskbarunPin", i.FullName, null, null, ShowCommands.SW_SHOW);

                     }
            }
        }

        //先删除注册表里是Zaltemex的key
        private static void deleteRegedit(string keyName, string subkey)
        {
            // Opens keyName writable under HKLM; the subkey is opened only to test that it exists
            // and is closed before DeleteSubKeyTree removes it with all its children.
            RegistryKey hklm = Registry.LocalMachine;
            RegistryKey software = hklm.OpenSubKey(keyName, true);
            if (software != null)
            {
                RegistryKey zaltemexKey = software.OpenSubKey(subkey, true);
                if (zaltemexKey != null)
                {
                    zaltemexKey.Close();
                    software.DeleteSubKeyTree(subkey);
                }
                software.Close();
            }
        }

        /// <summary>
        /// Reads HKLM\keyName\subKeyName\SetupInfo\InstallPath and returns it as text, or an empty
        /// string if any key on the way or the value is missing; each key is closed as its level
        /// finishes.
        /// </summary>
        private static string getAppPath(string keyName, string subKeyName)
        {
            string installPath = "";
            RegistryKey hklm = Registry.LocalMachine;
            RegistryKey software = hklm.OpenSubKey(keyName, true);
            if (software != null)
            {
                RegistryKey myKey = software.OpenSubKey(subKeyName, true);

                if (myKey != null)
                {
                    RegistryKey mySetupKey = myKey.OpenSubKey("SetupInfo", true);
                    if (mySetupKey != null)
                    {
                        installPath = mySetupKey.GetValue("InstallPath") != null ? mySetupKey.GetValue("InstallPath").ToString() : string.Empty;
                        mySetupKey.Close();
                    }
                    myKey.Close();
                }
                software.Close();
            }
            return installPath;
        }
    }
}
