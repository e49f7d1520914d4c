using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using ControlLibrary;
using JIGPuzzles.Properties;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace JIGPuzzles
{
    public partial class App : Application
    {
        #region 定数
        // The pieces' path data is drawn in 100 x 100 cell units with nubs of 20 outside the cell.
        public const int _PieceWidth = 100;
        public const int _PieceHeight = 100;
        public const int _NubSize = 20;
        #endregion

        #region パズル設定
        public static int _XSlices;
        public static int _YSlices;
        public static int _nType;
        public static int _nTime;
        public static int _PieceOffsetX;
        public static int _PieceOffsetY;
        #endregion

        #region 起動設定
        public static bool SecretMode;
        public static string WorkPath = string.Empty;
        public static AssemblyName VerInfo = Assembly.GetExecutingAssembly().GetName();
        public static string argName = string.Empty;
        public static bool Scramble = true;
        public static TimeSpan StartTime = TimeSpan.Zero;
        public static PlayStyle Playback = PlayStyle.Ask;
        public static ScreenCapture? ScreenImage;
        #endregion

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Options come first; anything else is the file, which may end in ">hh:mm:ss" like
            // the copy-data text that MainWindow.WndProc reads.
            foreach (string arg in e.Args)
            {
                switch (arg.ToLower())
                {
                    case "/s": SecretMode = true; break;
                    case "/n": Scramble = false; break;
                    case "/auto": Playback = PlayStyle.Auto; break;
                    case "/always": Playback = PlayStyle.Always; break;
                    default:
                        int n = arg.IndexOf('>');
                        argName = n < 0 ? arg : arg.Substring(0, n);
                        if (0 <= n && TimeSpan.TryParse(arg.Substring(n + 1), out TimeSpan time)) StartTime = time;
                        break;
                }
            }

            WorkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), VerInfo.Name ?? "JIGPuzzles");
            Directory.CreateDirectory(WorkPath);
            Settings.Default.LoadSetting();

            // 起動済みのウインドウへファイルを渡して終了
            if (Settings.Default.SingleMode)
            {
                Process current = Process.GetCurrentProcess();
                foreach (Process process in Process.GetProcessesByName(current.ProcessName))
                {
                    if (process.Id == current.Id || IntPtr.Zero == process.MainWindowHandle) continue;
                    Win32API.SendString(process.MainWindowHandle, TimeSpan.Zero < StartTime ? $"{argName}>{StartTime}" : argName);
                    Shutdown();
                    return;
                }
            }

            // The screens are captured before the window shows, for the start image and the
            // see-through background.
            ScreenImage = new ScreenCapture(WorkPath);
            ScreenImage.CaptureAll(true);

            new MainWindow().Show();
        }

        public static bool GetScreen(IntPtr hwnd, out string file)
        {
            file = string.Empty;
            return null != ScreenImage && ScreenImage.GetFile(hwnd, out file);
        }

        #region ショートカット
        /// <summary>
        /// Adds (or with remove, deletes) the shortcut to this program in the "Send to" folder.
        /// With no owner only an existing shortcut is pointed at this program again.
        /// </summary>
        public static void SendToFile(Window? owner, bool secret, bool remove)
        {
            string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo),
                JIGPuzzles.Properties.Resources.AppName + (secret ? " (Secret)" : "") + ".lnk");

            if (remove)
            {
                if (File.Exists(link)) File.Delete(link);
            }
            else
            {
                if (null == owner && !File.Exists(link)) return;
                CreateShortcut(link, secret ? "/s" : "");
            }

            if (null != owner) MsgBox.PopupTip(owner, remove ? JIGPuzzles.Properties.Resources.M_SendtoDel : JIGPuzzles.Properties.Resources.M_Sendto);
        }

        /// <summary>
        /// Puts a shortcut on the desktop that starts this program on the file, or on no file
        /// when the path is empty.
        /// </summary>
        public static void MediaShortCut(string path, bool secret)
        {
            string name = string.IsNullOrEmpty(path) ? JIGPuzzles.Properties.Resources.AppName : Path.GetFileNameWithoutExtension(path);
            string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");
            string args = (secret ? "/s " : "") + (string.IsNullOrEmpty(path) ? "" : $"\"{path}\"");
            CreateShortcut(link, args.Trim());
        }

        // Writes a .lnk that starts this program, through the Windows shell.
        private static void CreateShortcut(string link, string arguments)
        {
            try
            {
                Type? type = Type.GetTypeFromProgID("WScript.Shell");
                if (null == type) return;
                dynamic shell = Activator.CreateInstance(type)!;
                dynamic shortcut = shell.CreateShortcut(link);
                shortcut.TargetPath = Environment.ProcessPath;
                shortcut.Arguments = arguments;
                shortcut.WorkingDirectory = AppContext.BaseDirectory;
                shortcut.Save();
            }
            catch { }
        }
        #endregion

        public static void AboutDlg(IntPtr owner)
        {
            if (HwndSource.FromHwnd(owner)?.RootVisual is not Window window) return;
            MsgBox.Show(window, $"{JIGPuzzles.Properties.Resources.AppName}\nVersion {VerInfo.Version}", JIGPuzzles.Properties.Resources.AppName);
        }
    }
}
