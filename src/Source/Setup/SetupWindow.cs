/*
 * Drives a one-window installer and uninstaller: the constructor builds the UI from an embedded
 * layout and bundled font, then Detect picks the wording from the detected install. The primary
 * button dispatches on the string field state ("welcome", "newer", "waiting", "installing",
 * "complete", "error"). A run goes Primary → Destination → Install or Uninstall → Complete or
 * Failure. The one DispatcherTimer serves two jobs: while state is "waiting" it polls until the
 * app has exited and then starts the run, and during a run it reads a progress file written by the
 * child setup process. Temp folders for the font and for each run are removed on close, and
 * VerifyUi, VerifyInstall and VerifyUninstall drive the same code without user input.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Path = System.IO.Path;

namespace BraneVia
{
    internal sealed class SetupWindow
    {
        public readonly Window Window;
        /// <summary>
        /// Set only when Config.IsQa and "--preview" are both present; progress is then simulated
        /// and no process is started or launched.
        /// </summary>
        private readonly bool preview;
        /// <summary>
        /// Shared 150 ms timer; Tick decides its job from state, so Install, Uninstall, Failure and
        /// Closing each start or stop it at their transitions.
        /// </summary>
        private readonly DispatcherTimer timer;
        /// <summary>
        /// temporary and progressFile are recreated for each run and read by Tick and
        /// CleanTemporary; uiTemporary holds the extracted font files for the window's lifetime.
        /// </summary>
        private string temporary, progressFile, uiTemporary;
        private string state = "welcome";
        private Process installer;
        /// <summary>
        /// True only when client-area animation is on and rendering tier is above 0; otherwise
        /// Progress and AnimateEntrance set final values directly.
        /// </summary>
        private bool motion;

        private T Get<T>(string name) where T : FrameworkElement { return (T)Window.FindName(name); }
        private TextBlock Text(string name) { return Get<TextBlock>(name); }
        /// <summary>
        /// Maps each ASCII digit to the digit at 0x06F0 plus its value and leaves other chars as
        /// they are, so "2.1.27" becomes "۲.۱.۲۷".
        /// </summary>
        private static string Persian(string text) { return new string(text.Select(c => c >= '0' && c <= '9' ? (char)(0x06F0 + c - '0') : c).ToArray()); }

        public SetupWindow(string[] args)
        {
            // Preview needs both the QA build flag and the command-line switch.
            preview = Config.IsQa && args.Contains("--preview");
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream("BRABEREN.Layout"))
                Window = (Window)XamlReader.Load(stream);

            Window.Title = (Config.IsUninstaller ? "حذف " : "نصب ") + "QuasaRen";
            // A fresh GUID folder per window keeps two setups from sharing font files; CleanFont
            // later deletes only a folder with this exact prefix.
            uiTemporary = Path.Combine(Path.GetTempPath(), "BraneVia-Font-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(uiTemporary);
            foreach (string name in new[] { "Regular", "Bold", "Medium" })
            using (var source = assembly.GetManifestResourceStream("BRABEREN.Font." + name))
            using (var file = File.Create(Path.Combine(uiTemporary, "Vazirmatn-" + name + ".ttf"))) source.CopyTo(file);
            // The folder URI needs the trailing separator so the "./#Vazirmatn" family is resolved
            // from files inside uiTemporary rather than next to it.
            Window.FontFamily = new FontFamily(new Uri(uiTemporary + Path.DirectorySeparatorChar), "./#Vazirmatn");
            Window.Language = XmlLanguage.GetLanguage("fa-IR");
            var workArea = SystemParameters.WorkArea;
            // Fits the window into the work area less a 24 px margin, clamped to 320–900 by
            // 380–610: a 1366×728 area gives 900×610, an 800×600 area gives 776×576, and a
            // zero-sized area falls back to the full size.
            Window.Width = workArea.Width > 0 ? Math.Min(900, Math.Max(320, workArea.Width - 24)) : 900;
            Window.Height = workArea.Height > 0 ? Math.Min(610, Math.Max(380, workArea.Height - 24)) : 610;
            // The hook and the first rounding need a native handle, which exists only from
            // SourceInitialized onward.
            Window.SourceInitialized += delegate
            {
                IntPtr handle = new WindowInteropHelper(Window).Handle;
                HwndSource.FromHwnd(handle).AddHook(WindowMessage);
                RoundWindow();
            };
            Window.SizeChanged += delegate { RoundWindow(); };
            motion = SystemParameters.ClientAreaAnimation && RenderCapability.Tier > 0;
            Color orange = (Color)ColorConverter.ConvertFromString("#FF7A1A");
            Window.Resources["Accent"] = new SolidColorBrush(orange);
            // Alpha 24 and 112 are the same values VerifyUi later expects on the browse button
            // background and the secondary button border.
            Window.Resources["AccentSurface"] = new SolidColorBrush(Color.FromArgb(24, orange.R, orange.G, orange.B));
            Window.Resources["AccentBorder"] = new SolidColorBrush(Color.FromArgb(112, orange.R, orange.G, orange.B));
            Get<Button>("PrimaryButton").Foreground = new SolidColorBrush(Color.FromRgb(11, 15, 27));
            var halo = (RadialGradientBrush)Get<Ellipse>("Halo").Fill;
            halo.GradientStops[0].Color = Color.FromArgb(70, orange.R, orange.G, orange.B);
            halo.GradientStops[1].Color = Color.FromArgb(0, orange.R, orange.G, orange.B);

            Text("ProductName").Text = "QuasaRen";
            Text("VersionLabel").Text = "نسخهٔ " + Persian("2.1.27");
            Text("ProductCaption").Text = "داستان بعدی، منتظر توست";
            var image = new BitmapImage();
            using (var logo = assembly.GetManifestResourceStream("BRABEREN.Logo"))
            {
                // OnLoad caching copies the pixels during EndInit, so the stream can be disposed
                // at the end of the using block; Freeze makes the image immutable.
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = logo;
                image.EndInit();
                image.Freeze();
            }
            Get<System.Windows.Controls.Image>("Logo").Source = image;

            // The detected location comes first; in QA builds a "--path" argument followed by a
            // value overrides it, and a trailing "--path" with no value is ignored.
            Get<TextBox>("InstallPath").Text = FindInstallation();
            if (Config.IsQa)
            {
                int index = Array.IndexOf(args, "--path");
                if (index >= 0 && index + 1 < args.Length) Get<TextBox>("InstallPath").Text = args[index + 1];
            }
            // Any edit to the path re-runs Detect, so state and wording always follow the folder
            // currently typed.
            Get<TextBox>("InstallPath").TextChanged += delegate { Detect(); };
            Get<Button>("BrowseButton").Click += Browse;
            Get<Button>("PrimaryButton").Click += Primary;
            Get<Button>("CloseButton").Click += delegate { Window.Close(); };
            Get<Button>("SecondaryButton").Click += delegate { Window.Close(); };
            // Dragging starts only when the press lands on a TextBlock or Grid, so buttons in the
            // title bar still get their clicks.
            Get<Grid>("TitleBar").MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
            { if (e.OriginalSource is TextBlock || e.OriginalSource is Grid) Window.DragMove(); };
            Window.Closing += Closing;
            // Runs after Closing has allowed the close; CleanTemporary still skips the run folder
            // if the child process is alive.
            Window.Closed += delegate { CleanTemporary(); CleanFont(); };
            Window.Loaded += delegate { AnimateEntrance(); };
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            timer.Tick += Tick;
            // Sets the initial headline and state before the window is shown.
            Detect();
        }

        /// <summary>
        /// Returns true only if the bundled font resolved, the layout is right-to-left, the three
        /// button brushes match the accent tints, the native window has a region with a cut corner,
        /// and the progress layout check passes.
        /// </summary>
        public bool VerifyUi()
        {
            GlyphTypeface typeface;
            // A typeface counts only if it yields a glyph typeface whose family names contain
            // "Vazirmatn"; if loading failed, WPF would fall back to another font and this stays
            // false.
            bool fontReady = Window.FontFamily.GetTypefaces().Any(face => face.TryGetGlyphTypeface(out typeface) && typeface.FamilyNames.Values.Any(n => n.IndexOf("Vazirmatn", StringComparison.OrdinalIgnoreCase) >= 0));
            Color accent = (Color)ColorConverter.ConvertFromString("#FF7A1A");
            // These casts assume the layout gives the buttons solid brushes; any other brush type
            // throws InvalidCastException here.
            SolidColorBrush primary = (SolidColorBrush)Get<Button>("PrimaryButton").Background;
            SolidColorBrush outline = (SolidColorBrush)Get<Button>("SecondaryButton").BorderBrush;
            SolidColorBrush surface = (SolidColorBrush)Get<Button>("BrowseButton").Background;
            bool ready = fontReady && Window.FlowDirection == FlowDirection.RightToLeft
                && primary.Color == accent && outline.Color == Color.FromArgb(112, accent.R, accent.G, accent.B)
                && surface.Color == Color.FromArgb(24, accent.R, accent.G, accent.B);
            // EnsureHandle creates the native window without showing it, so RoundWindow can apply
            // a region during a headless check.
            var handle = new WindowInteropHelper(Window).EnsureHandle();
            RoundWindow();
            // A 1×1 placeholder region, which GetWindowRgn overwrites with a copy of the window's
            // region; it is freed in finally.
            var region = NativeCorners.CreateRoundRectRgn(0, 0, 1, 1, 0, 0);
            try
            {
                NativeCorners.Rect shape;
                NativeCorners.GetWindowRect(handle, out shape);
                // Point (0,0) must fall outside the region, since the corner is cut away, and the
                // window centre must fall inside it.
                ready = ready && NativeCorners.GetWindowRgn(handle, region) != 0 && !NativeCorners.PtInRegion(region, 0, 0)
                    && NativeCorners.PtInRegion(region, (shape.Right - shape.Left) / 2, (shape.Bottom - shape.Top) / 2);
            }
            finally { NativeCorners.DeleteObject(region); }
            ready = ready && VerifyProgressLayout();
            // The font files are removed right away because this check runs without the window's
            // Closed event.
            CleanFont();
            return ready;
        }

        /// <summary>
        /// Forces the progress panel visible and lays it out at 900×610 and 640×480 with 0, 7, 88
        /// and 100 percent, eight passes in all, then restores the panel's earlier visibility.
        /// </summary>
        private bool VerifyProgressLayout()
        {
            var panel = Get<StackPanel>("ProgressPanel");
            var previousVisibility = panel.Visibility;
            panel.Visibility = Visibility.Visible;
            var content = (FrameworkElement)Window.Content;
            bool ready = true;
            foreach (var size in new[] { new Size(900, 610), new Size(640, 480) })
            {
                foreach (double value in new[] { 0.0, 7.0, 88.0, 100.0 })
                {
                    Progress(value);
                    content.Measure(size);
                    content.Arrange(new Rect(size));
                    content.UpdateLayout();
                    var step = Text("StepLabel");
                    var percent = Text("PercentLabel");
                    var stepBounds = step.TransformToAncestor(content).TransformBounds(new Rect(step.RenderSize));
                    var percentBounds = percent.TransformToAncestor(content).TransformBounds(new Rect(percent.RenderSize));
                    // A pass fails if the step and percent labels overlap, or if the percent text
                    // wants more than 0.5 px beyond the width it got, meaning it would be clipped.
                    bool withinLimits = !stepBounds.IntersectsWith(percentBounds) && percent.DesiredSize.Width <= percent.ActualWidth + 0.5;
                    // In QA builds each failing pass appends its size, value and both label bounds
                    // to a text file next to the executable.
                    if (!withinLimits && Config.IsQa)
                        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "progress-layout-check.txt"), size + " / " + value + ": " + percentBounds + " / " + stepBounds + " / " + percent.DesiredSize + " / " + percent.RenderSize + Environment.NewLine);
                    ready = ready && withinLimits;
                }
            }
            panel.Visibility = previousVisibility;
            return ready;
        }

        public async Task<bool> VerifyInstall()
        {
            try
            {
                // Writes the normalized path back first, so the check after Install looks in the
                // same folder the installer used.
                Get<TextBox>("InstallPath").Text = Destination();
                await Install();
                // Passes only when the run reached "complete" and the app executable exists in the
                // destination.
                return state == "complete" && File.Exists(Path.Combine(Destination(), "quasaren.exe"));
            }
            catch (Exception error) { Failure(error); return false; }
        }

        public async Task<bool> VerifyUninstall()
        {
            try
            {
                // Clears a leftover error file from an earlier QA run so a stale failure can't be
                // mistaken for this one.
                if (Config.IsQa) File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "verification-error.txt"));
                // The path is captured before uninstalling because success is judged by this file
                // being gone afterwards.
                string executable = Path.Combine(Destination(), "quasaren.exe");
                await Uninstall();
                return state == "complete" && !File.Exists(executable);
            }
            catch (Exception error)
            {
                if (Config.IsQa) File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "verification-error.txt"), error.ToString());
                Failure(error);
                return false;
            }
        }

        private IntPtr WindowMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // On window message 0x02E0 the window is re-rounded at Loaded priority, after WPF has
            // handled the message and resized; the message is never marked handled.
            if (message == 0x02E0) Window.Dispatcher.BeginInvoke(new Action(RoundWindow), DispatcherPriority.Loaded);
            return IntPtr.Zero;
        }

        /// <summary>
        /// Applies a rounded-rectangle region to the native window, with the radius scaled from 36
        /// px at 900×610 by the smaller axis ratio.
        /// </summary>
        private void RoundWindow()
        {
            IntPtr handle = new WindowInteropHelper(Window).Handle;
            NativeCorners.Rect bounds;
            // Does nothing before a handle exists or if the bounds can't be read, so early
            // SizeChanged events are harmless.
            if (handle == IntPtr.Zero || !NativeCorners.GetWindowRect(handle, out bounds)) return;
            int width = bounds.Right - bounds.Left;
            int height = bounds.Bottom - bounds.Top;
            if (width < 1 || height < 1) return;
            // 900×610 gives 36; 640×480 gives min(0.711, 0.787) × 36 = 25.6, rounded to 26; very
            // small windows are held at 2.
            int radius = Math.Max(2, (int)Math.Round(36 * Math.Min(width / 900.0, height / 610.0)));
            // The +1 on width and height makes the region cover the window's last row and column.
            IntPtr region = NativeCorners.CreateRoundRectRgn(0, 0, width + 1, height + 1, radius, radius);
            // After a successful SetWindowRgn the system owns the region, so it is deleted here
            // only when the call returned 0.
            if (region != IntPtr.Zero && NativeCorners.SetWindowRgn(handle, region, true) == 0) NativeCorners.DeleteObject(region);
        }

        /// <summary>
        /// Tries four sources in order: InstallLocation under the per-user uninstall key, the App
        /// Paths default value, a running instance's module path, then LocalAppData\Programs with
        /// the product folder.
        /// </summary>
        private string FindInstallation()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuasaRen.Windows_is1"))
            {
                string location = key == null ? null : key.GetValue("InstallLocation") as string;
                // The uninstaller accepts the registered location even if the executable is gone;
                // setup requires the executable to exist there.
                if (!string.IsNullOrWhiteSpace(location) && (Config.IsUninstaller || File.Exists(Path.Combine(location, "quasaren.exe")))) return location;
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\quasaren.exe"))
            {
                string executable = key == null ? null : key.GetValue("") as string;
                if (!string.IsNullOrEmpty(executable) && File.Exists(executable)) return Path.GetDirectoryName(executable);
            }
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("quasaren.exe")))
                using (process) try { return Path.GetDirectoryName(process.MainModule.FileName); } catch (Win32Exception) { } catch (InvalidOperationException) { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "QuasaRen");
        }

        /// <summary>
        /// Reads the file version of the executable in the typed folder; returns null when the file
        /// is missing or the path is bad, which Detect treats as a new install.
        /// </summary>
        private Version InstalledVersion()
        {
            try
            {
                string executable = Path.Combine(Get<TextBox>("InstallPath").Text, "quasaren.exe");
                if (!File.Exists(executable)) return null;
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(executable);
                return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }
            catch (Exception error) when (error is IOException || error is ArgumentException) { return null; }
        }

        /// <summary>
        /// For the uninstaller this only swaps texts and locks the path and shortcut controls;
        /// state stays at its current value.
        /// </summary>
        private void Detect()
        {
            if (Config.IsUninstaller)
            {
                Text("Eyebrow").Text = "تا دیدار بعدی";
                Text("Headline").Text = "حذف QuasaRen";
                Text("Description").Text = "فایل‌های نصب و میان‌برهای این برنامه حذف می‌شوند. حساب، تنظیمات و فایل‌های شخصی‌ات محفوظ می‌مانند.";
                Text("PathLabel").Text = "مسیر برنامه";
                Text("PreservationDetail").Text = "حذف برنامه، بدون حذف اطلاعات شخصی";
                Get<Button>("BrowseButton").Visibility = Visibility.Collapsed;
                Get<TextBox>("InstallPath").IsReadOnly = true;
                Get<CheckBox>("DesktopShortcut").Visibility = Visibility.Collapsed;
                Get<Button>("PrimaryButton").Content = "حذف برنامه";
                return;
            }
            Version installed = InstalledVersion();
            Version payload = new Version("2.1.27.104");
            state = installed != null && installed > payload ? "newer" : "welcome";
            Text("Headline").Text = installed == null ? "شروع یک تجربهٔ تازه" : state == "newer" ? "یک قدم جلوتر هستی" : "نسخهٔ تازه، همان حساب";
            Text("Description").Text = installed == null
                ? "چند لحظه تا تماشای بعدی. مسیر را انتخاب کن؛ بقیه با ما."
                : state == "newer" ? "نسخهٔ نصب‌شده از این ستاپ جدیدتر است؛ آن را نگه می‌داریم."
                : "نصب قبلی پیدا شد. تنظیمات، حساب و دانلودهایت باقی می‌مانند.";
            Text("Detection").Text = installed == null ? "نصب برای همین حساب ویندوز؛ بدون نیاز به مدیر سیستم"
                : "نسخهٔ فعلی: " + Persian(installed.ToString(3)) + "  ←  " + Persian("2.1.27");
            Get<Button>("PrimaryButton").Content = state == "newer" ? "بازکردن برنامه  ←"
                : installed == null ? "نصب برنامه  ←"
                : installed == payload ? "ترمیم نصب  ←" : "بروزرسانی برنامه  ←";
        }

        /// <summary>
        /// If the chosen folder already holds the app executable it is used as is; otherwise a
        /// product-named subfolder is appended inside it.
        /// </summary>
        private void Browse(object sender, RoutedEventArgs e)
        {
            using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
            {
                dialog.Description = "پوشهٔ نصب برنامه یا محل نسخهٔ قبلی را انتخاب کن";
                dialog.SelectedPath = Get<TextBox>("InstallPath").Text;
                if (dialog.ShowDialog() != Forms.DialogResult.OK) return;
                string selected = dialog.SelectedPath;
                Get<TextBox>("InstallPath").Text = File.Exists(Path.Combine(selected, "quasaren.exe")) ? selected : Path.Combine(selected, "QuasaRen");
            }
        }

        /// <summary>
        /// Normalizes the typed path and throws IOException, with a user-facing message, for
        /// anything it rejects; every run and every launch goes through it.
        /// </summary>
        private string Destination()
        {
            string value = Get<TextBox>("InstallPath").Text.Trim();
            // Relative paths and UNC paths starting with two backslashes are refused before
            // GetFullPath can resolve them.
            if (!Path.IsPathRooted(value) || value.StartsWith(@"\\", StringComparison.Ordinal)) throw new IOException("یک مسیر محلی کامل انتخاب کن.");
            string full = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar);
            // A bare drive root is refused: "D:\" becomes "D:" after trimming, which equals its
            // trimmed root.
            if (string.Equals(full, Path.GetPathRoot(full).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new IOException("پوشهٔ جداگانه‌ای برای برنامه انتخاب کن.");
            // Walks from the target up to the drive root and refuses the path if any existing
            // folder on the way is a reparse point; folders that don't exist yet are skipped.
            for (DirectoryInfo segment = new DirectoryInfo(full); segment != null; segment = segment.Parent)
                if (segment.Exists && (segment.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("مسیر دارای پیوند است؛ یک پوشهٔ محلی عادی انتخاب کن.");
            // Refuses a folder that already holds the other app's executable named here, so the
            // two installs can't share a folder.
            if (File.Exists(Path.Combine(full, "mbnmovie.exe"))) throw new IOException("این پوشه متعلق به اپ دیگر است؛ یک مسیر جدا انتخاب کن.");
            return full;
        }

        /// <summary>
        /// Returns true when a process with the app's name runs from the typed folder. A process
        /// whose module path can't be read counts as running, which errs toward waiting.
        /// </summary>
        private bool Running()
        {
            string executable = Path.GetFullPath(Path.Combine(Get<TextBox>("InstallPath").Text, "quasaren.exe"));
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("quasaren.exe")))
                using (process) try { if (string.Equals(process.MainModule.FileName, executable, StringComparison.OrdinalIgnoreCase)) return true; }
                catch (Win32Exception) { return true; } catch (InvalidOperationException) { }
            return false;
        }

        private async void Primary(object sender, RoutedEventArgs e)
        {
            // Dispatch on state: after a finished uninstall the button closes; after an install,
            // or with a newer version present, it launches; during a wait or a run it does
            // nothing; "welcome" and "error" start or retry a run.
            if (state == "complete" && Config.IsUninstaller) { Window.Close(); return; }
            if (state == "complete" || state == "newer") { Launch(); return; }
            if (state == "installing" || state == "waiting") return;
            try
            {
                Get<TextBox>("InstallPath").Text = Destination();
                // With the app still open, the run is deferred: state becomes "waiting", input is
                // locked, and Tick starts the run once Running turns false.
                if (Running() && !preview)
                {
                    state = "waiting";
                    Get<Button>("PrimaryButton").IsEnabled = false;
                    Text("ErrorLabel").Text = "برنامه هنوز باز است. برای حفظ آخرین اطلاعات، از منوی کنار ساعت «خروج کامل» را بزن؛ " + (Config.IsUninstaller ? "حذف" : "نصب") + " خودکار ادامه پیدا می‌کند.";
                    Get<Button>("BrowseButton").IsEnabled = false;
                    Get<TextBox>("InstallPath").IsReadOnly = true;
                    timer.Start();
                    return;
                }
                await Install();
            }
            catch (Exception error) { Failure(error); }
        }

        /// <summary>
        /// In preview mode it only animates from 0 to 100 in steps of 2 every 65 ms. Otherwise it
        /// extracts the embedded setup program to a new temp folder, checks its SHA-256, runs it
        /// silently, and maps its progress through Tick.
        /// </summary>
        private async Task Install()
        {
            // The uninstaller build routes here too, so Tick and VerifyInstall can call Install in
            // either build.
            if (Config.IsUninstaller) { await Uninstall(); return; }
            state = "installing";
            Text("ErrorLabel").Text = "";
            // UI switches to progress mode and closing is disabled before any work, matching
            // Closing's refusal while state is "installing".
            Get<StackPanel>("InstallOptions").Visibility = Visibility.Collapsed;
            Get<StackPanel>("ProgressPanel").Visibility = Visibility.Visible;
            Text("Headline").Text = "داریم آماده‌اش می‌کنیم";
            Text("Description").Text = "همهٔ فایل‌های لازم همراه ستاپ است؛ این مرحله به اینترنت نیاز ندارد.";
            Get<Button>("PrimaryButton").IsEnabled = false;
            Get<Button>("PrimaryButton").Content = "در حال نصب…";
            Get<Button>("SecondaryButton").IsEnabled = false;
            Get<Button>("CloseButton").IsEnabled = false;
            AnimateEntrance();
            if (preview)
            {
                for (int value = 0; value <= 100; value += 2) { Progress(value); await Task.Delay(65); }
                Complete();
                return;
            }
            temporary = Path.Combine(Path.GetTempPath(), "BraneVia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            progressFile = Path.Combine(temporary, "progress.txt");
            string core = Path.Combine(temporary, "install-core.exe");
            await Task.Run(delegate
            {
                using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("BRABEREN.Payload"))
                using (FileStream file = new FileStream(core, FileMode.CreateNew, FileAccess.Write)) payload.CopyTo(file);
                using (SHA256 hash = SHA256.Create())
                using (FileStream executable = File.OpenRead(core))
                {
                    string value = BitConverter.ToString(hash.ComputeHash(executable)).Replace("-", "").ToLowerInvariant();
                    // The extracted file must match the fixed digest before it is run; on a
                    // mismatch the IOException reaches Failure, which cleans the temp folder.
                    if (value != "2a139b86ec48389ba8e2e54b1ec1254706b2134a6f621d4b37d746aa83c78de0") throw new IOException("صحت فایل نصب تأیید نشد. ستاپ را دوباره دریافت کن.");
                }
            });
            // 7% keeps the step label on the file-check stage; progress reported by the installer
            // starts at 8%.
            Progress(7);
            string destination = Destination();
            bool desktop = Get<CheckBox>("DesktopShortcut").IsChecked.GetValueOrDefault();
            string tasks = desktop ? "desktopicon" : "!desktopicon";
            // The destination is validated again here because the path could differ from the one
            // checked in Primary or VerifyInstall.
            string arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CURRENTUSER /DIR=" + Quote(destination)
                + " /TASKS=" + tasks + " /BRABERENProgressFile=" + Quote(progressFile) + " /LOG=" + Quote(Path.Combine(temporary, "install.log"));
            installer = Process.Start(new ProcessStartInfo(core, arguments) { UseShellExecute = false, CreateNoWindow = true });
            timer.Start();
            // The wait runs on a pool thread so the dispatcher stays free for timer ticks; after
            // the await, code resumes on the UI thread.
            await Task.Run(() => installer.WaitForExit());
            timer.Stop();
            // Exit codes 0 and 3010 count as success; any other code fails the run.
            if (installer.ExitCode != 0 && installer.ExitCode != 3010) throw new IOException("نصب کامل نشد. برنامه را ببند و دسترسی پوشهٔ نصب و فضای خالی دیسک را بررسی کن.");
            Complete();
        }

        /// <summary>
        /// The uninstall program path is read from the per-user uninstall key and accepted only if
        /// it exists, lies directly in the destination folder and is named "unins" plus three
        /// digits plus ".exe".
        /// </summary>
        private async Task Uninstall()
        {
            string destination = Destination();
            string executable = Path.Combine(destination, "quasaren.exe");
            string core;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuasaRen.Windows_is1"))
                core = key == null ? null : key.GetValue("BRABERENUninstallCore") as string;
            if (string.IsNullOrWhiteSpace(core) || !File.Exists(core) || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(core)), destination, StringComparison.OrdinalIgnoreCase)
                || !Regex.IsMatch(Path.GetFileName(core), @"^unins[0-9]{3}\.exe$", RegexOptions.IgnoreCase))
                throw new IOException("اطلاعات حذف این برنامه پیدا نشد. ابتدا نصب را با ستاپ ترمیم کن.");
            state = "installing";
            Text("ErrorLabel").Text = "";
            Get<StackPanel>("InstallOptions").Visibility = Visibility.Collapsed;
            Get<StackPanel>("ProgressPanel").Visibility = Visibility.Visible;
            Text("Headline").Text = "در حال حذف برنامه";
            Text("Description").Text = "فقط فایل‌های ثبت‌شدهٔ نصب حذف می‌شوند؛ این مرحله به اینترنت نیاز ندارد.";
            Text("ProgressDetail").Text = "حساب، تنظیمات و فایل‌های شخصی‌ات حذف نمی‌شوند.";
            Get<Button>("PrimaryButton").IsEnabled = false;
            Get<Button>("PrimaryButton").Content = "در حال حذف…";
            Get<Button>("SecondaryButton").IsEnabled = false;
            Get<Button>("CloseButton").IsEnabled = false;
            AnimateEntrance();
            temporary = Path.Combine(Path.GetTempPath(), "BraneVia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            progressFile = Path.Combine(temporary, "progress.txt");
            // Unlike Install there is no extract step, so progress starts at 0 and Tick maps the
            // child's count straight to 0–100.
            Progress(0);
            installer = Process.Start(new ProcessStartInfo(core, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /BRABERENProgressFile=" + Quote(progressFile) + " /LOG=" + Quote(Path.Combine(temporary, "install.log"))) { UseShellExecute = false, CreateNoWindow = true });
            timer.Start();
            await Task.Run(() => installer.WaitForExit());
            timer.Stop();
            // A zero exit code isn't enough; the app executable must also be gone, and the exit
            // code is added to the message.
            if (installer.ExitCode != 0 || File.Exists(executable)) throw new IOException("حذف کامل نشد. برنامه را کاملاً ببند و دوباره تلاش کن. (" + installer.ExitCode + ")");
            Complete();
        }

        /// <summary>
        /// Wraps a path in double quotes for the child's command line; any quote inside the path
        /// throws. A trailing backslash is trimmed, since one before the closing quote would be
        /// read as an escaped quote.
        /// </summary>
        private static string Quote(string value)
        {
            if (value.Contains("\"")) throw new IOException("مسیر معتبر نیست.");
            return "\"" + value.TrimEnd('\\') + "\"";
        }

        /// <summary>
        /// While waiting, each tick checks whether the app is still open and starts the run once it
        /// has exited; otherwise it reads the child's progress file.
        /// </summary>
        private async void Tick(object sender, EventArgs e)
        {
            if (state == "waiting")
            {
                if (Running()) return;
                timer.Stop();
                try { await Install(); }
                catch (Exception error) { Failure(error); }
                return;
            }
            try
            {
                // Missing files are skipped because the child may not have created the file yet.
                if (progressFile == null || !File.Exists(progressFile)) return;
                string content;
                // FileShare.ReadWrite lets this read happen while the child still has the file
                // open for writing; a failed read is dropped and retried on the next tick.
                using (FileStream stream = new FileStream(progressFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream)) content = reader.ReadToEnd();
                string[] values = content.Split('|');
                int value, total;
                // Expects "value|total" with total above zero. For install, "45|90" gives 8 + 89 ×
                // 45 / 90 = 52.5, so install progress spans 8–97 until Complete sets 100; for
                // uninstall it gives 50.
                if (values.Length == 2 && int.TryParse(values[0], out value) && int.TryParse(values[1], out total) && total > 0)
                    Progress(Config.IsUninstaller ? value * 100.0 / total : 8 + 89 * value / (double)total);
            }
            catch (IOException) { }
        }

        private void Progress(double percent)
        {
            // Clamps to 0–100; the label truncates, so 52.5 shows as 52 in Persian digits.
            percent = Math.Max(0, Math.Min(100, percent));
            Text("PercentLabel").Text = Persian(((int)percent).ToString(CultureInfo.InvariantCulture)) + "٪";
            Border fill = Get<Border>("ProgressFill");
            // Bar width is a share of the track's current width: a 400 px track at 52.5% gives 210
            // px. A track not yet laid out has width 0.
            double width = Math.Max(0, Get<Grid>("ProgressTrack").ActualWidth) * percent / 100;
            if (motion)
                fill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(width, TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
            else
                fill.Width = width;
            // Install steps change at 8% and 90%; uninstall has one change at 90%.
            Text("StepLabel").Text = Config.IsUninstaller
                ? (percent < 90 ? "حذف فایل‌های برنامه" : "پاک‌سازی میان‌برها")
                : percent < 8 ? "بررسی فایل‌های نصب" : percent < 90 ? "نصب فایل‌های برنامه" : "تکمیل نصب و میان‌برها";
        }

        /// <summary>
        /// Sets state to "complete", which makes Primary close the uninstaller or launch the
        /// installed app on its next click.
        /// </summary>
        private void Complete()
        {
            state = "complete";
            Progress(100);
            if (Config.IsUninstaller)
            {
                Text("Headline").Text = "حذف برنامه تمام شد";
                Text("Description").Text = "فایل‌های برنامه و میان‌برها با موفقیت حذف شدند.";
                Text("StepLabel").Text = "حذف کامل شد";
                Text("ProgressDetail").Text = "اطلاعات شخصی‌ات محفوظ است؛ هر وقت خواستی می‌توانی دوباره نصب کنی.";
                Text("SuccessLabel").Text = "✓   حذف با موفقیت انجام شد";
                Get<Border>("SuccessMark").Visibility = Visibility.Visible;
                Get<Button>("PrimaryButton").Content = "بستن";
                Get<Button>("PrimaryButton").IsEnabled = true;
                Get<Button>("SecondaryButton").Visibility = Visibility.Collapsed;
                Get<Button>("CloseButton").IsEnabled = true;
                AnimateEntrance();
                return;
            }
            Text("Headline").Text = "همه‌چیز آماده است";
            Text("Description").Text = "نصب با موفقیت تمام شد. تجربهٔ بعدی را شروع کن.";
            Text("StepLabel").Text = "آمادهٔ تماشا";
            Text("ProgressDetail").Text = "حساب و تنظیمات قبلی‌ات در دسترس‌اند.";
            Get<Border>("SuccessMark").Visibility = Visibility.Visible;
            Get<Button>("PrimaryButton").IsEnabled = true;
            Get<Button>("PrimaryButton").Content = "اجرای برنامه  ←";
            Get<Button>("SecondaryButton").IsEnabled = true;
            Get<Button>("SecondaryButton").Content = "تمام";
            Get<Button>("CloseButton").IsEnabled = true;
            AnimateEntrance();
        }

        /// <summary>
        /// Preview only closes the window. A failed launch shows its message in the error label and
        /// leaves the window and state as they are.
        /// </summary>
        private void Launch()
        {
            if (preview) { Window.Close(); return; }
            try
            {
                string destination = Destination();
                Process.Start(new ProcessStartInfo(Path.Combine(destination, "quasaren.exe")) { WorkingDirectory = destination, UseShellExecute = true });
                Window.Close();
            }
            catch (Exception error) { Text("ErrorLabel").Text = "اجرای برنامه ممکن نشد: " + error.Message; }
        }

        /// <summary>
        /// Stops the shared timer and sets state to "error", which Primary treats as a retry, then
        /// re-enables the buttons and removes run files if the child has exited.
        /// </summary>
        private void Failure(Exception error)
        {
            timer.Stop();
            state = "error";
            Text("Headline").Text = Config.IsUninstaller ? "حذف کامل نشد" : "نصب کامل نشد";
            Text("ErrorLabel").Text = error.Message;
            Get<Button>("PrimaryButton").Content = "تلاش دوباره";
            Get<Button>("PrimaryButton").IsEnabled = true;
            Get<Button>("SecondaryButton").IsEnabled = true;
            Get<Button>("CloseButton").IsEnabled = true;
            CleanTemporary();
        }

        private void Closing(object sender, CancelEventArgs e)
        {
            // Closing is refused only during a run; in any other state the timer is stopped so no
            // tick fires after close.
            if (state == "installing") e.Cancel = true;
            else timer.Stop();
        }

        /// <summary>
        /// Deletes the three known run files and then the folder, non-recursively, so anything else
        /// left there keeps the folder. It skips entirely while the child is still running or if
        /// the folder isn't a setup temp folder.
        /// </summary>
        private void CleanTemporary()
        {
            if (installer != null && !installer.HasExited) return;
            if (temporary == null || !temporary.StartsWith(Path.Combine(Path.GetTempPath(), "BraneVia-"), StringComparison.OrdinalIgnoreCase)) return;
            // In QA uninstaller runs the child's log is copied next to the executable before it is
            // deleted.
            if (Config.IsQa && Config.IsUninstaller && File.Exists(Path.Combine(temporary, "install.log"))) File.Copy(Path.Combine(temporary, "install.log"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "last-uninstall.log"), true);
            foreach (string file in new[] { "install-core.exe", "progress.txt", "install.log" })
                try { File.Delete(Path.Combine(temporary, file)); } catch (IOException) { }
            try { Directory.Delete(temporary, false); } catch (IOException) { }
        }

        /// <summary>
        /// Called from both Closed and VerifyUi; a second call finds the files gone, and
        /// File.Delete on a missing file does not throw. Files still locked by the font system are
        /// left behind quietly.
        /// </summary>
        private void CleanFont()
        {
            if (uiTemporary == null || !uiTemporary.StartsWith(Path.Combine(Path.GetTempPath(), "BraneVia-Font-"), StringComparison.OrdinalIgnoreCase)) return;
            foreach (string name in new[] { "Regular", "Bold", "Medium" })
                try { File.Delete(Path.Combine(uiTemporary, "Vazirmatn-" + name + ".ttf")); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            try { Directory.Delete(uiTemporary, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Fades the page in over 420 ms and slides it up from 18 px over 520 ms. The halo pulse
        /// and logo float start only in "welcome" and repeat until replaced.
        /// </summary>
        private void AnimateEntrance()
        {
            Grid page = Get<Grid>("Page");
            if (!motion)
            {
                page.Opacity = 1;
                ((TranslateTransform)page.RenderTransform).Y = 0;
                return;
            }
            page.BeginAnimation(Grid.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420)));
            ((TranslateTransform)page.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(520))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            if (state == "welcome")
            {
                Get<Ellipse>("Halo").BeginAnimation(Grid.OpacityProperty, new DoubleAnimation(0.35, 0.9, TimeSpan.FromSeconds(3))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
                ((TranslateTransform)Get<Border>("LogoFrame").RenderTransform).BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(-5, 5, TimeSpan.FromSeconds(3.5))
                    { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
            }
        }
    }
}
