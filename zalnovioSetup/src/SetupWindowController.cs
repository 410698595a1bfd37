/*
 * Drives the setup window as a front end to a parent installer process, with the state file as the
 * only channel between them. The constructor checks the parent, loads the XAML window and fills it
 * from state keys. After the first render it writes Pid and Ready and starts a 350 ms timer.
 * Install validates the folder, then writes InstallDir, AddToPath, Launch and finally Request.
 * Poll reads Phase on each tick and switches to the progress, finish or failure page. The busy,
 * finished and closing flags decide when the window may close and which Request value is written
 * then.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace zalnovio.Setup
{
    internal sealed class SetupWindowController : IDisposable
    {
        internal readonly Window Window;
        private readonly SetupState state;
        private readonly DispatcherTimer timer;
        private readonly bool updating;
        private Process parent;
        /// <summary>
        /// busy is set while the parent is working and blocks both closing and Escape. finished is
        /// set once by Finish or Fail and stops polling. successful allows Launch=1. closing
        /// prevents Close from running twice.
        /// </summary>
        private bool busy, finished, successful, closing;
        private string location;

        /// <summary>
        /// Looks up a named element from the loaded XAML and casts it; an unknown name gives null,
        /// and a wrong type throws.
        /// </summary>
        internal T Control<T>(string name) where T : FrameworkElement
        {
            return (T)Window.FindName(name);
        }

        internal SetupWindowController(SetupState state, bool preview)
        {
            this.state = state;
            // In preview mode parent stays null, so Poll never reports an unexpected parent exit.
            if (!preview)
            {
                int pid;
                // A missing, unparsable or non-positive ParentPid aborts construction, and Main
                // then exits with 2.
                if (!int.TryParse(state.Read("ParentPid"), out pid) || pid <= 0)
                    throw new IOException("安装程序信息无效，请重新运行安装包。");
                parent = Process.GetProcessById(pid);
                // Reading Handle opens the process handle immediately, instead of on the first
                // HasExited call from Poll.
                var ignored = parent.Handle;
                if (parent.HasExited) throw new IOException("安装程序已退出，请重新运行安装包。");
            }

            using (Stream xaml = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("SetupWindow.xaml"))
                Window = (Window)XamlReader.Load(xaml);

            using (Stream logoStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("logo.png"))
            {
                BitmapImage logo = new BitmapImage();
                logo.BeginInit();
                // OnLoad reads the whole image while the stream is still open, so the bitmap stays
                // valid after the using block disposes the stream. Freeze then makes it read-only.
                logo.CacheOption = BitmapCacheOption.OnLoad;
                logo.StreamSource = logoStream;
                logo.EndInit();
                logo.Freeze();
                Control<Image>("BrandLogo").Source = logo;
                Window.Icon = logo;
            }

            updating = state.Read("Updated") == "1";
            double logicalWidth = updating ? 490 : 644;
            double logicalHeight = updating ? 266 : 512;
            // Shrinks the window, never enlarges it, to fit the work area minus 32 pixels. For
            // example, a 480-pixel-high work area gives (480-32)/512 = 0.875, so the setup window
            // becomes 563.5 x 448 while Frame keeps its 644 x 512 logical size.
            double scale = Math.Min(1.0,
                Math.Min((SystemParameters.WorkArea.Width - 32) / logicalWidth,
                         (SystemParameters.WorkArea.Height - 32) / logicalHeight));
            Control<Border>("Frame").Width = logicalWidth;
            Control<Border>("Frame").Height = logicalHeight;
            Window.Width = logicalWidth * scale;
            Window.Height = logicalHeight * scale;
            location = state.Read("InstallDir");
            Window.Title = updating ? "义远小助 更新" : "义远小助 安装程序";
            Control<TextBlock>("Caption").Text = Window.Title;
            Control<TextBlock>("VersionText").Text = "版本 " + state.Read("Version");
            Control<TextBox>("DirectoryInput").Text = location;
            Control<CheckBox>("PathToggle").IsChecked =
                state.Read("AddToPath", "1") == "1";
            // Update mode skips the location page and opens directly on the progress page.
            if (updating)
            {
                ShowPage("ProgressPage");
                Control<TextBlock>("ProgressHint").Text = "完成后将自动重新打开 义远小助。";
                Control<TextBlock>("ProgressTitle").Text = "正在更新 义远小助";
            }

            Control<FrameworkElement>("TitleBar").MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
            {
                // Dragging starts only when the press lands on the title bar itself or on a text
                // block in it, so clicks on its buttons still reach them.
                if (e.OriginalSource is TextBlock || e.OriginalSource == sender) Window.DragMove();
            };
            Control<Button>("MinimizeButton").Click += delegate { Window.WindowState = WindowState.Minimized; };
            Control<Button>("CloseButton").Click += delegate { Close(false); };
            Control<Button>("BrowseButton").Click += delegate { Browse(); };
            Control<Button>("InstallButton").Click += delegate { Install(); };
            Control<Button>("DoneButton").Click += delegate { Close(false); };
            Control<Button>("LaunchButton").Click += delegate { Close(true); };
            // A close from the system (Alt+F4 or the taskbar) is cancelled while busy. Otherwise
            // it is cancelled once and replayed through Close(false) on the dispatcher, so Launch
            // and Request are written first. Close sets closing before it calls Window.Close, so
            // the second pass goes through.
            Window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e)
            {
                if (busy) { e.Cancel = true; return; }
                if (!closing) { e.Cancel = true; Window.Dispatcher.BeginInvoke(new Action(delegate { Close(false); })); }
            };
            Window.PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape && !busy) { e.Handled = true; Close(false); }
            };
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            timer.Tick += delegate { Poll(); };
            // Pid and Ready are written only after the first render, so the window is visible
            // before the parent is told it is ready. A write failure shows the failure page
            // instead of polling.
            Window.ContentRendered += delegate
            {
                try
                {
                    state.Write("Pid", Process.GetCurrentProcess().Id.ToString());
                    state.Write("Ready", "1");
                    // In update mode installation starts on its own, but only while the parent
                    // still reports Phase "welcome".
                    if (updating && !busy && !finished && state.Read("Phase") == "welcome") Install();
                    if (!finished) { timer.Start(); Poll(); }
                }
                catch (Exception error) { Fail(error.Message); }
            };
        }

        void ShowPage(string page)
        {
            // Exactly one of the three page grids is visible. The header and the Enter-key default
            // button follow the location page, and the Done button is the default on the finish
            // page.
            string[] pages = new[]{"LocationPage", "ProgressPage", "FinishPage"};
            foreach (string name in pages)
                Control<Grid>(name).Visibility = name == page ? Visibility.Visible : Visibility.Collapsed;
            Control<StackPanel>("InstallHeader").Visibility =
                page == "LocationPage" ? Visibility.Visible : Visibility.Collapsed;
            Control<Button>("InstallButton").IsDefault = page == "LocationPage";
            Control<Button>("DoneButton").IsDefault = page == "FinishPage";
        }

        private bool ValidateLocation()
        {
            long requiredKB;
            // A missing or unparsable RequiredKB leaves 0, so only the fixed 64 MiB headroom is
            // checked.
            long.TryParse(state.Read("RequiredKB"), out requiredKB);
            string normalized;
            string problem = InstallLocation.Validate(
                Control<TextBox>("DirectoryInput").Text,
                state.Read("Executable", "zalnovio.exe"), requiredKB, out normalized);
            if (problem != null)
            {
                // Update mode has no location page to return to, so a bad stored path ends the run
                // through Fail.
                if (updating) Fail(problem);
                else
                {
                    ShowPage("LocationPage");
                    Control<TextBlock>("LocationHint").Foreground = (Brush)Window
                        .FindResource("ErrorBrush");
                    Control<TextBlock>("LocationHint").Text = problem;
                    Control<TextBox>("DirectoryInput").Focus();
                }
                return false;
            }
            // Stores the normalized path, which Install then writes back to InstallDir.
            location = normalized;
            return true;
        }

        private void Browse()
        {
            using (var dialog = new Forms.FolderBrowserDialog())
            {
                dialog.Description = "选择义远小助的专用安装文件夹";
                // Pre-selects the typed folder only if it already exists.
                if (Directory.Exists(Control<TextBox>("DirectoryInput").Text))
                    dialog.SelectedPath = Control<TextBox>("DirectoryInput").Text;
                // WindowOwner exposes the WPF window's HWND to the WinForms dialog, making the
                // dialog owned by the setup window.
                if (dialog.ShowDialog(new WindowOwner(Window)) == Forms.DialogResult.OK)
                    Control<TextBox>("DirectoryInput").Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Adapts a WPF Window to the WinForms IWin32Window interface by capturing its native
        /// handle once, at construction.
        /// </summary>
        private sealed class WindowOwner : Forms.IWin32Window
        {
            public IntPtr Handle { get; private set; }
            internal WindowOwner(Window window) { Handle = new System.Windows.Interop.WindowInteropHelper(window).Handle; }
        }

        private void Install()
        {
            // Validation runs before any state is written, so a rejected path leaves the state
            // file untouched.
            if (busy || !ValidateLocation()) return;
            try
            {
                string executable = state.Read("Executable", "zalnovio.exe");
                // Processes are matched by the configured executable name without ".exe" and by
                // the fixed AideMate name. The Process objects are used only to count matches, so
                // each one is disposed right away.
                Process[] running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable));
                Process[] legacyRunning = Process.GetProcessesByName("AideMate");
                bool appRunning = running.Length > 0 || legacyRunning.Length > 0;
                foreach (Process process in legacyRunning) process.Dispose();
                foreach (Process process in running) process.Dispose();
                if (appRunning)
                {
                    if (updating)
                        Fail("请先退出正在运行的 义远小助，以免中断当前任务。");
                    else
                        Control<TextBlock>("LocationHint").Text = "请先退出正在运行的 义远小助，以免中断当前任务。";
                    return;
                }
                // Request=install is written last, after InstallDir, AddToPath and Launch. Launch
                // is reset to 0 here, and Close sets it again at the end.
                state.Write("InstallDir", location);
                state.Write("AddToPath", Control<CheckBox>("PathToggle").IsChecked == true ? "1" : "0");
                state.Write("Launch", "0");
                state.Write("Request", "install");
                // Shows progress at once, without waiting for the parent to move Phase to
                // "preparing".
                ShowProgress("preparing");
            }
            catch (Exception error) { Fail(error.Message); }
        }

        internal void Poll()
        {
            // Once Finish or Fail has run, later ticks do nothing, even if a Tick is already
            // queued.
            if (finished) return;
            string phase = state.Read("Phase");
            // Complete and failed are checked before the parent's exit, so a parent that reports
            // its result and then exits still shows that result.
            if (phase == "complete") { Finish(); return; }
            if (phase == "failed") { Fail(state.Read("Error", "安装未完成，请重新运行安装包。")); return; }
            if (parent != null && parent.HasExited)
            {
                Fail("安装程序已意外退出。请重新运行安装包完成安装。");
                return;
            }
            // Any other phase, such as "welcome" before Install, leaves the current page
            // unchanged.
            if (phase == "preparing" || phase == "configuring") ShowProgress(phase);
        }

        private void ShowProgress(string phase)
        {
            // Disabling the close button and setting busy together block every route to Close
            // until Finish or Fail clears busy.
            busy = true;
            Control<Button>("CloseButton").IsEnabled = false;
            ShowPage("ProgressPage");
            Control<TextBlock>("ProgressTitle").Text = updating ? "正在更新 义远小助" : "正在安装 义远小助";
            Control<TextBlock>("ProgressDescription").Text =
                phase == "configuring" ? "文件已安装，正在完成环境配置…" : "正在准备并安装文件，请稍候…";
        }

        private void Finish()
        {
            // busy must be cleared before the Close(true) call below, because Close returns
            // without effect while busy is set.
            busy = false;
            finished = true;
            successful = true;
            timer.Stop();
            Control<Button>("CloseButton").IsEnabled = true;
            Control<TextBlock>("FinishTitle").Text = updating ? "更新完成" : "安装完成";
            string warning = state.Read("Warning");
            // An update without a warning closes immediately with launch requested, so the finish
            // page is never shown.
            if (updating && warning.Length == 0) { Close(true); return; }
            Control<TextBlock>("FinishDescription").Text = warning.Length > 0 ? warning
                : updating ? "新版本已准备就绪，欢迎继续使用义远小助。" : "义远小助已准备就绪。";
            ShowPage("FinishPage");
            Control<Button>("DoneButton").Focus();
        }

        /// <summary>
        /// Puts the window into a final failed state: polling stops, the launch button is hidden
        /// and Done becomes a plain close button. Because finished is set, Close writes
        /// Request=done, not cancel.
        /// </summary>
        private void Fail(string message)
        {
            busy = false;
            finished = true;
            successful = false;
            timer.Stop();
            Control<Button>("CloseButton").IsEnabled = true;
            Control<TextBlock>("FinishTitle").Text = updating ? "更新未完成" : "安装未完成";
            Control<TextBlock>("FinishTitle").Foreground =
                (Brush)Window.FindResource("ErrorBrush");
            Control<TextBlock>("FinishDescription").Text = message;
            Control<Button>("LaunchButton").Visibility = Visibility.Collapsed;
            Control<Button>("DoneButton").Content = "关闭";
            Control<Button>("DoneButton").Margin = new Thickness(0);
            ShowPage("FinishPage");
            Control<Button>("DoneButton").Focus();
        }

        private void Close(bool launch)
        {
            // Returns while the parent is working or a close is already in progress, so Request is
            // written at most once.
            if (busy || closing) return;
            closing = true;
            try
            {
                // Launch=1 only when the run succeeded and the caller asked for it. Request is
                // "cancel" if the user leaves before a result and "done" afterwards.
                state.Write("Launch", launch && successful ? "1" : "0");
                state.Write("Request", finished ? "done" : "cancel");
            }
            catch (IOException) { }
            Window.Close();
        }

        /// <summary>
        /// Owned by Main's using block and called after the window's message loop ends.
        /// </summary>
        public void Dispose()
        {
            timer.Stop();
            if (parent != null) parent.Dispose();
        }
    }
}
