/*
 * Runs a borderless, always-on-top WPF window that reserves a strip on the right edge of one
 * monitor as a shell app bar and fills it with a clock, system stats, launch buttons,
 * click-to-reveal images and a radio player. The constructor loads config.txt into fields, opens
 * the hardware monitor, builds the UI from those fields and starts a one-second timer whose tick
 * refreshes every stat label. SourceInitialized registers the callback message and window hook
 * before Loaded reserves the screen area, and WndProc re-applies the position when the shell
 * reports a change. The settings dialog writes config.txt and restarts the process, because the
 * layout is built only once. Closing releases the reserved area, stops playback and closes the
 * hardware monitor.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using Screen = System.Windows.Forms.Screen; // For Screen
using System.Collections.Generic;
using LibreHardwareMonitor.Hardware;

namespace SidebarWPF
{
    /// <summary>
    /// The sidebar window, which owns the app bar registration, the media player, the hardware
    /// monitor and the settings loaded from config.txt.
    /// </summary>
    public class SidebarWindow : Window
    {
        // --- WINAPI AppBar Definitions ---
        private const int ABM_NEW = 0x00000000;
        private const int ABM_REMOVE = 0x00000001;
        private const int ABM_QUERYPOS = 0x00000002;
        private const int ABM_SETPOS = 0x00000003;
        private const int ABE_RIGHT = 2;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        /// <summary>
        /// Every app bar step (register, query, set position, remove) goes through this one shell
        /// call, with APPBARDATA passed by ref so the shell can write back an adjusted rectangle.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHAppBarMessage")]
        public static extern IntPtr SHAppBarMessage(int dwMessage, ref APPBARDATA pData);
        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage")]
        public static extern int RegisterWindowMessage(string msg);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        
        /// <summary>
        /// Used to move and size the native window in physical pixels, bypassing WPF's
        /// device-independent units, after the shell has agreed on the rectangle.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_NOZORDER = 0x0004;

        /// <summary>
        /// Gives the window's current DPI, from which WndProc derives the pixel scale of the
        /// sidebar width.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Message id registered in OnSourceInitialized and handed to the shell in APPBARDATA, so
        /// WndProc can tell the shell's app bar notifications apart from other window messages.
        /// </summary>
        private int uCallBackMessage;
        /// <summary>
        /// Keeps ABM_NEW from being sent more than once per window, and lets UnregisterAppBar skip
        /// ABM_REMOVE when nothing was registered.
        /// </summary>
        private bool isAppBarRegistered = false;
        
        /// <summary>
        /// Late-bound through dynamic, so members such as URL, settings.volume and controls.play
        /// are resolved at run time against the COM object created while the window is constructed.
        /// </summary>
        dynamic wmpPlayer = Activator.CreateInstance(Type.GetTypeFromProgID("WMPlayer.OCX.7"));
        private bool isPlaying = false;
        private string streamUrl = "http://st01.dlf.de/dlf/01/128/mp3/stream.mp3"; // Default DLF
        /// <summary>
        /// Index into Screen.AllScreens; RegisterAppBar falls back to 0 when it is too large, and
        /// WndProc skips repositioning in that case.
        /// </summary>
        private int currentMonitorIndex = 0;
        /// <summary>
        /// Used three ways: as the WPF Width in DIPs, as a raw pixel width in RegisterAppBar, and
        /// scaled by DPI in WndProc.
        /// </summary>
        private int sidebarWidth = 300; // Feste Standardbreite
        
        /// <summary>
        /// "Lade..." works as a sentinel: UpdateNetwork looks up the internal address only while
        /// the field still holds it, and FetchExternalIp replaces the external one from a
        /// background thread.
        /// </summary>
        private string internalIp = "Lade...";
        private string externalIp = "Lade...";
        
        private string[] shortcuts = new string[18];
        private string[] adbCommands = new string[9]; // 9 ADB Commands
        private string image1 = "";
        private string image2 = "";
        private string image3 = "";
        private string image4 = "";
        
        private List<System.Drawing.Icon> extractedIcons = new List<System.Drawing.Icon>();

        // --- UI Elements ---
        private TextBlock lblTime, lblDate, lblCpu, lblRam, lblNet, lblIp;
        private Button btnPlay, btnSettings, btnClose;
        
        private StackPanel disksPanel;
        
        private PerformanceCounter cpuCounter;
        private DispatcherTimer timer;
        
        /// <summary>
        /// Running totals of IPv4 bytes over all interfaces that are up, kept between ticks so
        /// UpdateNetwork can turn the difference into a rate.
        /// </summary>
        private long lastBytesSent = 0;
        private long lastBytesReceived = 0;
        
        /// <summary>
        /// The hardware monitor session, opened with only the CPU enabled; cpuHardware must be
        /// updated on each tick before cpuTempSensor shows a fresh value.
        /// </summary>
        private Computer computer;
        private IHardware cpuHardware;
        private ISensor cpuTempSensor;

        /// <summary>
        /// Setup order matters here: the config must be loaded before the UI is built, because
        /// SetupUI reads the shortcut, ADB, image and URL fields directly.
        /// </summary>
        public SidebarWindow()
        {
            System.IO.File.AppendAllText("debug.log", "Constructor started\n");
            // Switches the process-wide protocol for later HTTPS requests, such as the external IP
            // lookup and stream URLs that redirect to HTTPS.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            
            LoadConfig();
            System.IO.File.AppendAllText("debug.log", "Config loaded\n");
            
            // Any failure while opening the hardware monitor is swallowed, which leaves
            // cpuHardware and cpuTempSensor null so Timer_Tick falls back to GetWmiTemperature.
            try {
                computer = new Computer() { IsCpuEnabled = true };
                computer.Open();
                foreach(var h in computer.Hardware) {
                    if (h.HardwareType == LibreHardwareMonitor.Hardware.HardwareType.Cpu) {
                        cpuHardware = h;
                        foreach(var s in h.Sensors) {
                            // Prefers the first temperature sensor whose name contains "Package";
                            // the break leaves only the sensor loop, so the hardware loop still
                            // goes on to any further CPUs.
                            if (s.SensorType == LibreHardwareMonitor.Hardware.SensorType.Temperature && s.Name.Contains("Package")) {
                                cpuTempSensor = s;
                                break;
                            }
                        }
                        // Backup: if no Package Temp found, take any temperature sensor on CPU
                        if(cpuTempSensor == null && h.Sensors.Length > 0) {
                            // Only runs when the preferred search found nothing, and takes the
                            // first CPU sensor of type Temperature.
                            foreach(var s in h.Sensors) if (s.SensorType == LibreHardwareMonitor.Hardware.SensorType.Temperature) { cpuTempSensor = s; break; }
                        }
                    }
                }
            } catch { }

            SetupUI();

            // Window setup
            this.WindowStyle = WindowStyle.None;
            this.ResizeMode = ResizeMode.NoResize;
            // WPF accepts AllowsTransparency only together with WindowStyle.None, which is why the
            // style is set first.
            this.AllowsTransparency = true;
            this.ShowInTaskbar = false;
            this.Topmost = true;
            // An alpha of 200 out of 255 makes the background about 78 percent opaque.
            this.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 30, 30, 30)); // Dark translucent
            this.Foreground = System.Windows.Media.Brushes.White;
            this.Width = sidebarWidth;
            
            System.IO.File.AppendAllText("debug.log", "Window setup done\n");
            
            try {
                SetupUI();
                System.IO.File.AppendAllText("debug.log", "SetupUI done\n");
            } catch(Exception ex) {
                System.IO.File.AppendAllText("debug.log", "SetupUI failed: " + ex.Message + "\n");
            }
            
            // Loaded registers the app bar and needs uCallBackMessage, which OnSourceInitialized
            // sets; SourceInitialized fires before Loaded, so the message id is ready by then.
            this.Loaded += OnLoaded;
            this.Closing += OnClosing;
            this.SourceInitialized += OnSourceInitialized;

            // Hardware info states
            try 
            {
                // If the counter category is missing or access fails, cpuCounter stays null and
                // the tick shows "N/A" for the CPU load.
                cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                // A rate counter needs two samples, so the first NextValue returns 0; this priming
                // call makes the first tick report a real load averaged over the interval since
                // now.
                cpuCounter.NextValue(); // Warmup
            }
            catch {
                cpuCounter = null;
            }

            // Init network stats
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            // Takes the starting totals so the first tick reports one second of traffic rather
            // than everything since boot.
            foreach (var ni in interfaces)
            {
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    var stats = ni.GetIPv4Statistics();
                    lastBytesSent += stats.BytesSent;
                    lastBytesReceived += stats.BytesReceived;
                }
            }

            // Fetch external IP background task
            System.Threading.Tasks.Task.Run(() => FetchExternalIp());

            // All stats refresh from this one-second tick on the UI thread, and UpdateNetwork
            // treats each byte difference as one second of traffic.
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        /// <summary>
        /// Builds the whole window content from the current config fields and assigns it to
        /// Content; the shortcut, ADB and image sections are built once, so later config changes
        /// need a restart.
        /// </summary>
        private void SetupUI()
        {
            // Main grid
            var grid = new Grid
            {
                Margin = new Thickness(15)
            };
            // Rows are placed by Grid.SetRow, not by the order children are added: controls,
            // clock, stats, a star-sized scrolling area with buttons and images, then the radio.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Controls (Top)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Time
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Stats
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Shortcuts
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Radio (Bottom)

            // Top controls
            var topControls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            btnSettings = new Button { Content = "S", Width = 30, Height = 30, Margin = new Thickness(0, 0, 5, 0), Background = System.Windows.Media.Brushes.DarkGray, Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0)};
            btnClose = new Button { Content = "X", Width = 30, Height = 30, Background = System.Windows.Media.Brushes.DarkRed, Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0)};
            btnSettings.Click += (s,e) => ShowSettings();
            // Close runs OnClosing first, so the app bar and the hardware monitor are released
            // before Environment.Exit ends the process right after Shutdown has been requested.
            btnClose.Click += (s, e) => { Close(); System.Windows.Application.Current.Shutdown(); Environment.Exit(0); };
            topControls.Children.Add(btnSettings);
            topControls.Children.Add(btnClose);
            Grid.SetRow(topControls, 0);
            grid.Children.Add(topControls);

            // Time Panel
            var timePanel = new StackPanel { Margin = new Thickness(0, 20, 0, 30) };
            lblTime = new TextBlock { FontSize = 48, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
            lblDate = new TextBlock { FontSize = 16, Foreground = System.Windows.Media.Brushes.LightGray, HorizontalAlignment = HorizontalAlignment.Center };
            timePanel.Children.Add(lblTime);
            timePanel.Children.Add(lblDate);
            Grid.SetRow(timePanel, 1);
            grid.Children.Add(timePanel);

            // Stats and Shortcuts ScrollViewer
            var statsScrollViewer = new ScrollViewer { 
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, 
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var statsPanel = new StackPanel();
            statsScrollViewer.Content = statsPanel;
            // Row 3 is the only star-sized row, so the shortcut, ADB and image buttons scroll
            // while the stats above and the radio below keep their size.
            Grid.SetRow(statsScrollViewer, 3);
            grid.Children.Add(statsScrollViewer);

            // Shortcuts Content
            var shortcutGrid = new UniformGrid { 
                Columns = 3, 
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // Empty slots and entries that throw while being parsed or loaded are skipped
            // silently, so the grid can hold fewer than 18 buttons.
            for (int i = 0; i < 18; i++) {
                if(!string.IsNullOrEmpty(shortcuts[i])) {
                    try {
                        string sc = shortcuts[i];
                        string path = sc;
                        string iconPath = "";
                        string label = "";
                        // Example: "C:\Tools\app.exe||Editor" splits into path "C:\Tools\app.exe",
                        // an empty icon path and the label "Editor".
                        if(sc.Contains("|")) {
                            var parts = sc.Split('|');
                            path = parts[0];
                            if(parts.Length > 1) iconPath = parts[1];
                            if(parts.Length > 2) label = parts[2];
                        }
                        // Without a label, adb entries read "ADB" and others use the file name,
                        // e.g. "C:\Tools\app.exe" becomes "app".
                        if (string.IsNullOrEmpty(label)) {
                            if (path.StartsWith("adb ", StringComparison.OrdinalIgnoreCase) || path.StartsWith("+adb ", StringComparison.OrdinalIgnoreCase)) {
                                label = "ADB";
                            } else {
                                label = System.IO.Path.GetFileNameWithoutExtension(path);
                            }
                        }
                        // Shows a button only when the path exists as a file or is an adb command;
                        // missing files leave no button at all.
                        if(System.IO.File.Exists(path) || path.StartsWith("adb ", StringComparison.OrdinalIgnoreCase) || path.StartsWith("+adb ", StringComparison.OrdinalIgnoreCase)) {
                            
                            System.Windows.Media.ImageSource icon = null;
                            // Icon order: an explicit icon file first, then the icon associated
                            // with an existing .exe, otherwise the text "APP" below.
                            if (!string.IsNullOrEmpty(iconPath) && System.IO.File.Exists(iconPath)) {
                                icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath));
                            } else if(System.IO.File.Exists(path) && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
                                icon = GetIcon(path);
                            }
                            
                            System.Windows.Controls.StackPanel panel = new System.Windows.Controls.StackPanel {
                                Orientation = System.Windows.Controls.Orientation.Vertical, 
                                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                VerticalAlignment = System.Windows.VerticalAlignment.Center
                            };
                            
                            if (icon != null) {
                                panel.Children.Add(new System.Windows.Controls.Image { 
                                    Source = icon, 
                                    Width = 26, 
                                    Height = 26, 
                                    Margin = new System.Windows.Thickness(0, 0, 0, 2)
                                });
                            } else {
                                panel.Children.Add(new System.Windows.Controls.TextBlock { 
                                    Text = "APP", 
                                    Foreground = System.Windows.Media.Brushes.White,
                                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                    Margin = new System.Windows.Thickness(0, 0, 0, 5)
                                });
                            }
                            
                            System.Windows.Controls.TextBlock lbl = new System.Windows.Controls.TextBlock {
                                Text = label,
                                Foreground = System.Windows.Media.Brushes.LightGray,
                                FontSize = 10,
                                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                                MaxWidth = 70
                            };
                            panel.Children.Add(lbl);
                            
                            System.Windows.Controls.Border border = new System.Windows.Controls.Border {
                                BorderBrush = System.Windows.Media.Brushes.DarkGray,
                                BorderThickness = new System.Windows.Thickness(1),
                                CornerRadius = new System.Windows.CornerRadius(5),
                                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(50, 0, 0, 0)),
                                Width = 58, 
                                Height = 58,
                                Child = panel
                            };
                            
                            System.Windows.Controls.Button btn = new System.Windows.Controls.Button { 
                                Margin = new System.Windows.Thickness(2),
                                Content = border,
                                Background = System.Windows.Media.Brushes.Transparent,
                                BorderThickness = new System.Windows.Thickness(0),
                                Padding = new System.Windows.Thickness(0),
                                Cursor = System.Windows.Input.Cursors.Hand
                            };
                            
                            // The click handler captures this iteration's path; the copy is
                            // declared inside the loop body, so each button keeps its own value.
                            string execPath = path;
                            btn.Click += (s,e) => {
                                try {
                                    string workDir = "";
                                    // The working directory is the file's folder only when the
                                    // path names an existing file; adb commands start without one.
                                    try { if (System.IO.File.Exists(execPath)) workDir = System.IO.Path.GetDirectoryName(execPath); } catch {}

                                    // Python scripts run through "python" found on the PATH, with
                                    // the script path quoted so spaces survive.
                                    if (execPath.EndsWith(".py", StringComparison.OrdinalIgnoreCase)) {
                                        var psi = new System.Diagnostics.ProcessStartInfo { FileName = "python", Arguments = "\"" + execPath + "\"", UseShellExecute = true, CreateNoWindow = false };
                                        if (!string.IsNullOrEmpty(workDir)) psi.WorkingDirectory = workDir;
                                        System.Diagnostics.Process.Start(psi);
                                    } else if (execPath.StartsWith("+adb ", StringComparison.OrdinalIgnoreCase)) {
                                        // The leading "+" is stripped and cmd /k keeps a visible
                                        // console open, e.g. "+adb devices" runs "cmd.exe /k adb
                                        // devices".
                                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "cmd.exe", Arguments = "/k " + execPath.Substring(1), UseShellExecute = true, CreateNoWindow = false });
                                    } else if (execPath.StartsWith("adb ", StringComparison.OrdinalIgnoreCase)) {
                                        // Plain adb commands run through cmd /c in a hidden
                                        // window, so their output is not shown.
                                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c " + execPath, UseShellExecute = false, CreateNoWindow = true });
                                    } else {
                                        // Anything else goes to the shell, which opens documents
                                        // and folders as well as executables.
                                        var psi = new System.Diagnostics.ProcessStartInfo { FileName = execPath, UseShellExecute = true };
                                        if (!string.IsNullOrEmpty(workDir)) psi.WorkingDirectory = workDir;
                                        System.Diagnostics.Process.Start(psi);
                                    }
                                } catch(Exception ex) { System.IO.File.AppendAllText("debug.log", "Exec Error: " + ex.Message + "\n"); }
                            };
                            
                            shortcutGrid.Children.Add(btn);
                        }
                    } catch { }
                }
            }
            statsPanel.Children.Add(shortcutGrid);
            
            // ADB Controls Container
            var adbGrid = new System.Windows.Controls.Primitives.UniformGrid { 
                Columns = 3, 
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // ADB buttons are built without checking that a file exists, so every non-empty slot
            // gets a button.
            for (int i = 0; i < 9; i++) {
                if (!string.IsNullOrEmpty(adbCommands[i])) {
                    try {
                        string sc = adbCommands[i];
                        string path = sc;
                        string label = "ADB";
                        string iconPath = null;
                        // A lone second field serves both as icon path and as a label when it has
                        // no ':': "reboot|Reboot" gives label "Reboot" and no icon, while
                        // "reboot|C:\i.png" keeps label "ADB" and uses the icon.
                        if (sc.Contains("|")) {
                            var parts = sc.Split('|');
                            path = parts[0];
                            if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1])) iconPath = parts[1];
                            if (parts.Length > 2 && !string.IsNullOrEmpty(parts[2])) label = parts[2];
                            else if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1]) && !parts[1].Contains(":")) label = parts[1];
                        }
                        
                        System.Windows.Controls.StackPanel panel = new System.Windows.Controls.StackPanel {
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, 
                            VerticalAlignment = System.Windows.VerticalAlignment.Center
                        };
                        
                        System.Windows.Media.ImageSource icon = null;
                        if (!string.IsNullOrEmpty(iconPath) && System.IO.File.Exists(iconPath)) {
                            icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath));
                        }
                        if (icon != null) {
                            panel.Children.Add(new System.Windows.Controls.Image { 
                                Source = icon, 
                                Width = 26, 
                                Height = 26, 
                                Margin = new System.Windows.Thickness(0, 0, 0, 2)
                            });
                        } else {
                            panel.Children.Add(new System.Windows.Controls.TextBlock { 
                                Text = "ADB", 
                                Foreground = System.Windows.Media.Brushes.White,
                                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                Margin = new System.Windows.Thickness(0, 0, 0, 2)
                            });
                        }
                        
                        System.Windows.Controls.TextBlock lbl = new System.Windows.Controls.TextBlock {
                            Text = label,
                            Foreground = System.Windows.Media.Brushes.LightGray,
                            FontSize = 10,
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                            MaxWidth = 70
                        };
                        panel.Children.Add(lbl);
                        
                        System.Windows.Controls.Border border = new System.Windows.Controls.Border {
                            BorderBrush = System.Windows.Media.Brushes.DarkGreen,
                            BorderThickness = new System.Windows.Thickness(1),
                            CornerRadius = new System.Windows.CornerRadius(5),
                            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(50, 0, 50, 0)),
                            Width = 58, 
                            Height = 58,
                            Child = panel
                        };
                        
                        System.Windows.Controls.Button btn = new System.Windows.Controls.Button { 
                            Margin = new System.Windows.Thickness(2),
                            Content = border,
                            Background = System.Windows.Media.Brushes.Transparent,
                            BorderThickness = new System.Windows.Thickness(0),
                            Padding = new System.Windows.Thickness(0),
                            Cursor = System.Windows.Input.Cursors.Hand
                        };
                        
                        string execPath = path;
                        // Commands without "adb " or "+adb " get adb prepended, e.g. "reboot" runs
                        // "cmd.exe /c adb reboot" hidden.
                        btn.Click += (s,e) => {
                            try {
                                if (execPath.StartsWith("+adb ", StringComparison.OrdinalIgnoreCase)) {
                                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "cmd.exe", Arguments = "/k " + execPath.Substring(1), UseShellExecute = true, CreateNoWindow = false });
                                } else if (execPath.StartsWith("adb ", StringComparison.OrdinalIgnoreCase)) {
                                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c " + execPath, UseShellExecute = false, CreateNoWindow = true });
                                } else {
                                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c adb " + execPath, UseShellExecute = false, CreateNoWindow = true });
                                }
                            } catch (Exception ex) { System.IO.File.AppendAllText("debug.log", "Exec Error: " + ex.Message + "\n"); }
                        };
                        
                        adbGrid.Children.Add(btn);
                    } catch { }
                }
            }
            statsPanel.Children.Add(adbGrid);

            // Images based on WrapPanel
            var imagesPanel = new WrapPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // Empty image entries are skipped, so the wrap panel holds zero to four blocks.
            if (!string.IsNullOrEmpty(image1)) imagesPanel.Children.Add(CreateBlurredImageBlock(image1));
            if (!string.IsNullOrEmpty(image2)) imagesPanel.Children.Add(CreateBlurredImageBlock(image2));
            if (!string.IsNullOrEmpty(image3)) imagesPanel.Children.Add(CreateBlurredImageBlock(image3));
            if (!string.IsNullOrEmpty(image4)) imagesPanel.Children.Add(CreateBlurredImageBlock(image4));
            statsPanel.Children.Add(imagesPanel);

            // Stats
            var statsSubPanel = new StackPanel();
            // The stat labels are created empty and first filled by the tick one second after
            // startup.
            lblCpu = CreateStatLabel();
            lblRam = CreateStatLabel();
            lblNet = CreateStatLabel();
            lblIp = CreateStatLabel();
            
            disksPanel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };

            statsSubPanel.Children.Add(CreateHeader("SYSTEM"));
            statsSubPanel.Children.Add(lblCpu);
            statsSubPanel.Children.Add(lblRam);
            statsSubPanel.Children.Add(disksPanel);
            statsSubPanel.Children.Add(CreateHeader("NETZWERK"));
            statsSubPanel.Children.Add(lblNet);
            statsSubPanel.Children.Add(lblIp);
            // These stats sit in row 2, above the scrolling area, even though they are added to
            // the grid after it.
            Grid.SetRow(statsSubPanel, 2);
            grid.Children.Add(statsSubPanel);

            // Radio Panel
            var radioPanel = new StackPanel { Margin = new Thickness(0, 20, 0, 0) };
            
            // Volume controls
            var volPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,0,0,5)};
            volPanel.Children.Add(CreateHeader("RADIO"));
            var volSlider = new Slider { Width = 100, Minimum = 0, Maximum = 100, Value = 50, Margin = new Thickness(15,0,0,0), VerticalAlignment = VerticalAlignment.Center };
            // Slider values 0 to 100 are passed as an int volume; errors from the player are
            // ignored.
            volSlider.ValueChanged += (s,e) => { 
                if(wmpPlayer != null) {
                    try { wmpPlayer.settings.volume = (int)volSlider.Value; } catch { }
                }
            };
            volPanel.Children.Add(volSlider);
            radioPanel.Children.Add(volPanel);

            btnPlay = new Button
            {
                Content = "▶ PLAY",
                Height = 40,
                Background = System.Windows.Media.Brushes.DarkGreen,
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // The button's text, color and enabled state mirror isPlaying, which BtnPlay_Click
            // flips on every click.
            btnPlay.Click += BtnPlay_Click;
            radioPanel.Children.Add(btnPlay);
            
            Grid.SetRow(radioPanel, 4);
            grid.Children.Add(radioPanel);

            this.Content = grid;
        }

        /// <summary>
        /// Builds a labeled image that starts blurred; the first click reveals and enlarges it for
        /// ten seconds, and a click while it is clear copies the stored text.
        /// </summary>
        private UIElement CreateBlurredImageBlock(string configLine) {
            string path = configLine;
            string label = "";
            string copyText = "";
            if (configLine.Contains("|")) {
                // The split is limited to three parts, so the copy text may itself contain '|':
                // "C:\a.png|WLAN|pa|ss" yields the copy text "pa|ss".
                var parts = configLine.Split(new[]{'|'}, 3);
                path = parts[0];
                if (parts.Length > 1) label = parts[1];
                if (parts.Length > 2) copyText = parts[2];
            }
            if (string.IsNullOrEmpty(label)) {
                label = System.IO.Path.GetFileNameWithoutExtension(path);
            }

            var panel = new StackPanel { Margin = new Thickness(5), HorizontalAlignment = HorizontalAlignment.Center };
            var tb = new TextBlock { Text = label, Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 0) };
            
            // A missing image file produces a block with only the label.
            if(System.IO.File.Exists(path)) {
                var img = new Image { 
                    Width = 68, 
                    Height = 68, 
                    Stretch = System.Windows.Media.Stretch.UniformToFill
                };
                try {
                    img.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(path));
                    var blur = new System.Windows.Media.Effects.BlurEffect { Radius = 10 };
                    img.Effect = blur;
                    img.Cursor = System.Windows.Input.Cursors.Hand;
                    // img.Effect being null marks the revealed state, so the same click either
                    // reveals or copies.
                    img.MouseLeftButtonDown += (s, e) => {
                        if(img.Effect != null) {
                            img.Effect = null;
                            img.Width = 150;
                            img.Height = 150;
                            
                            // Each reveal starts its own one-shot timer, which restores the blur
                            // and the 68-pixel size after ten seconds and then stops itself.
                            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
                            t.Tick += (ts, te) => {
                                img.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 10 };
                                img.Width = 68;
                                img.Height = 68;
                                t.Stop();
                            };
                            t.Start();
                        } else {
                            // Already clear: copy text
                            if(!string.IsNullOrEmpty(copyText)) {
                                // Clipboard errors are swallowed; the label shows "Kopiert!" in
                                // green for 1.5 seconds and then returns to its original text and
                                // color.
                                try {
                                    System.Windows.Clipboard.SetText(copyText);
                                    tb.Text = "Kopiert!";
                                    tb.Foreground = System.Windows.Media.Brushes.LightGreen;
                                    
                                    var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                                    t.Tick += (cs, ce) => {
                                        tb.Text = label;
                                        tb.Foreground = System.Windows.Media.Brushes.White;
                                        t.Stop();
                                    };
                                    t.Start();
                                } catch {}
                            }
                        }
                    };
                } catch {}
                Border wrap = new Border {
                    BorderBrush = System.Windows.Media.Brushes.DarkGray,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new System.Windows.CornerRadius(5),
                    Child = img
                };
                panel.Children.Add(wrap);
            }
            panel.Children.Add(tb);
            return panel;
        }

        /// <summary>
        /// Small gray section title with extra space above it.
        /// </summary>
        private TextBlock CreateHeader(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = System.Windows.Media.Brushes.Gray,
                Margin = new Thickness(0, 15, 0, 5)
            };
        }

        /// <summary>
        /// Shared style for the CPU, RAM and network labels.
        /// </summary>
        private TextBlock CreateStatLabel()
        {
            return new TextBlock
            {
                FontSize = 14,
                Margin = new Thickness(0, 5, 0, 0)
            };
        }

        /// <summary>
        /// Needs the native handle, which exists from this event on; it marks the window as a tool
        /// window, adds WndProc as a message hook and gets the message id that the shell will use
        /// for app bar notifications.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            System.IO.File.AppendAllText("debug.log", "OnSourceInitialized started\n");
            var helper = new WindowInteropHelper(this);
            IntPtr hwnd = helper.Handle;

            // Make it a Tool Window (no taskbar/alt-tab) instead of AppWindow
            // (Keep in mind WPF already hides it from Taskbar if ShowInTaskbar=False)
            int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            // GetWindowLong and SetWindowLong update the extended style in place, OR-ing in the
            // tool window bit so that other bits remain set.
            SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW);
            
            // Hook for AppBar messages
            var source = HwndSource.FromHwnd(hwnd);
            source.AddHook(new HwndSourceHook(WndProc));
            // Registering the same string again returns the same id within a session.
            uCallBackMessage = RegisterWindowMessage("AppBarMessage");
        }

        /// <summary>
        /// Runs after SourceInitialized, so both the handle and uCallBackMessage are set when the
        /// app bar is registered.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            System.IO.File.AppendAllText("debug.log", "OnLoaded started\n");
            RegisterAppBar();
        }

        /// <summary>
        /// Negotiates the reserved strip with the shell: register once, propose a rectangle on the
        /// right edge, let the shell adjust it, commit it with SETPOS and move the window to match.
        /// </summary>
        private void RegisterAppBar()
        {
            System.IO.File.AppendAllText("debug.log", "RegisterAppBar started\n");
            var screens = Screen.AllScreens;
            // Covers an index saved for a monitor that is no longer attached.
            if (currentMonitorIndex >= screens.Length) currentMonitorIndex = 0; // Fallback if monitor disconnected
            
            var screen = screens[currentMonitorIndex];

            // WPF is in Device Independent Pixels (DIP).
            // AppBar requires absolute Physical Pixels.
            // We leave DIP out of the pixel calculations to cleanly use Screen.Bounds.

            var helper = new WindowInteropHelper(this);
            IntPtr hwnd = helper.Handle;

            // cbSize must hold the marshaled size of the struct for the shell to accept it.
            APPBARDATA abd = new APPBARDATA();
            abd.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
            abd.hWnd = hwnd;
            abd.uCallbackMessage = uCallBackMessage;

            if (!isAppBarRegistered)
            {
                SHAppBarMessage(ABM_NEW, ref abd);
                isAppBarRegistered = true;
            }

            // Proposed rectangle in physical pixels: with Bounds.Right 1920 and width 300 it spans
            // 1620 to 1920, from the working-area top to its bottom.
            abd.uEdge = ABE_RIGHT;
            // Fixe Breite ohne DPI elastic scaling, damit sie immer sichtbar bleibt
            abd.rc.left = screen.Bounds.Right - sidebarWidth;
            abd.rc.right = screen.Bounds.Right;
            abd.rc.top = screen.WorkingArea.Top;
            abd.rc.bottom = screen.WorkingArea.Bottom;

            // Ask shell about our placement
            SHAppBarMessage(ABM_QUERYPOS, ref abd);
            
            // Re-apply Right since QUERYPOS changed it
            abd.rc.left = abd.rc.right - sidebarWidth;
            // The left edge is derived from whatever right edge QUERYPOS returned: if the shell
            // moves right to 1880 because another bar is docked, left becomes 1580, and top and
            // bottom are reset to the working area.
            abd.rc.top = screen.WorkingArea.Top;
            abd.rc.bottom = screen.WorkingArea.Bottom;
            
            // SETPOS commits the rectangle, and the shell may write back a final one.
            SHAppBarMessage(ABM_SETPOS, ref abd);

            // If the shell shrank the strip below ten pixels, the window is still moved with the
            // full width.
            if ((abd.rc.right - abd.rc.left) < 10) {
                abd.rc.left = abd.rc.right - sidebarWidth; // Force it open at OS level anyway
            }

            // Resize WPF Window to match
            SetWindowPos(hwnd, IntPtr.Zero, abd.rc.left, abd.rc.top, abd.rc.right - abd.rc.left, abd.rc.bottom - abd.rc.top, SWP_NOACTIVATE | SWP_NOZORDER);
            
            // Diagnostic output, visible only when the process has a console attached.
            Console.WriteLine("RegisterAppBar:");
            Console.WriteLine(string.Format("Screen Bounds: {0}x{1} at {2},{3}", screen.Bounds.Width, screen.Bounds.Height, screen.Bounds.X, screen.Bounds.Y));
            Console.WriteLine(string.Format("AppBar RC: {0},{1},{2},{3}", abd.rc.left, abd.rc.top, abd.rc.right, abd.rc.bottom));
            Console.WriteLine(string.Format("WPF Window: Left={0}, Top={1}, Width={2}, Height={3}", this.Left, this.Top, this.Width, this.Height));
        }

        /// <summary>
        /// Releases the reserved strip so other windows can use the whole screen again; it does
        /// nothing if the app bar was never registered.
        /// </summary>
        private void UnregisterAppBar()
        {
            if (isAppBarRegistered)
            {
                var helper = new WindowInteropHelper(this);
                APPBARDATA abd = new APPBARDATA();
                abd.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
                abd.hWnd = helper.Handle;
                SHAppBarMessage(ABM_REMOVE, ref abd);
                isAppBarRegistered = false;
            }
        }

        /// <summary>
        /// Called for every message to this window; only the shell's position-changed notification
        /// on the registered id is acted on, and zero is returned in all cases.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == uCallBackMessage)
            {
                if (wParam.ToInt32() == 1) // ABN_POSCHANGED
                {
                    var screens = Screen.AllScreens;
                    if (currentMonitorIndex < screens.Length)
                    {
                        var screen = screens[currentMonitorIndex];
                        
                        // Unlike RegisterAppBar, the width here is scaled to physical pixels: at
                        // 144 DPI the scale is 1.5 and a width of 300 becomes 450.
                        double dpiScale = 1.0;
                        try
                        {
                            // The call sits in a try, so a failing DPI lookup keeps the scale at
                            // 1.0.
                            uint dpi = GetDpiForWindow(hwnd);
                            if (dpi > 0) dpiScale = dpi / 96.0;
                        }
                        catch { }

                        int physicalSidebarWidth = (int)(sidebarWidth * dpiScale);

                        APPBARDATA abd = new APPBARDATA();
                        abd.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
                        abd.hWnd = hwnd;
                        abd.uEdge = ABE_RIGHT;
                        abd.rc.left = screen.Bounds.Right - physicalSidebarWidth;
                        abd.rc.right = screen.Bounds.Right;
                        abd.rc.top = screen.WorkingArea.Top;
                        abd.rc.bottom = screen.WorkingArea.Bottom;

                        // The same query, recompute and set sequence as in RegisterAppBar, using
                        // the scaled width.
                        SHAppBarMessage(ABM_QUERYPOS, ref abd);
                        
                        abd.rc.left = abd.rc.right - physicalSidebarWidth;
                        abd.rc.top = screen.WorkingArea.Top;
                        abd.rc.bottom = screen.WorkingArea.Bottom;
                        
                        SHAppBarMessage(ABM_SETPOS, ref abd);

                        if ((abd.rc.right - abd.rc.left) < 10) {
                            abd.rc.left = abd.rc.right - physicalSidebarWidth;
                        }

                        SetWindowPos(hwnd, IntPtr.Zero, abd.rc.left, abd.rc.top, abd.rc.right - abd.rc.left, abd.rc.bottom - abd.rc.top, SWP_NOACTIVATE | SWP_NOZORDER);
                    }
                    // The notification is marked handled even when the monitor index is out of
                    // range and nothing was repositioned.
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Gives the reserved screen area back to the shell, stops the stream if it is playing and
        /// closes the hardware monitor, ignoring errors from both.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            UnregisterAppBar();
            if (isPlaying)
            {
                try { wmpPlayer.controls.stop(); } catch { }
            }
            if(computer != null) {
                try { computer.Close(); } catch { }
            }
        }

        /// <summary>
        /// Converts the icon associated with a file into a WPF image; the caller shows the "APP"
        /// text instead when this returns null.
        /// </summary>
        private System.Windows.Media.ImageSource GetIcon(string path) {
            try {
                using(System.Drawing.Icon ico = System.Drawing.Icon.ExtractAssociatedIcon(path)) {
                    return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        ico.Handle,
                        System.Windows.Int32Rect.Empty,
                        System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                }
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Toggles the radio. Starting disables the button while a background task resolves the
        /// stream URL, then plays it on the UI thread; stopping calls the player directly.
        /// </summary>
        private void BtnPlay_Click(object sender, RoutedEventArgs e)
        {
            if (!isPlaying)
            {
                // A local copy that the background task can overwrite with the redirect target or
                // the entry taken from a playlist.
                string actualUrl = streamUrl;
                btnPlay.Content = "⏳ LOADING";
                btnPlay.Background = System.Windows.Media.Brushes.DarkOrange;
                btnPlay.IsEnabled = false;
                
                // Network requests run off the UI thread, and the button stays disabled until the
                // Dispatcher callback re-enables it, which blocks a second click while loading.
                System.Threading.Tasks.Task.Run(() => {
                    try {
                        var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(actualUrl);
                        req.AllowAutoRedirect = true;
                        using (var res = (System.Net.HttpWebResponse)req.GetResponse()) {
                            // After automatic redirects, ResponseUri is the final address, which
                            // is also checked below for a .m3u ending.
                            actualUrl = res.ResponseUri.ToString();
                            string contentType = res.ContentType.ToLower();
                            // Text, mpegurl content types or a .m3u URL are treated as playlists;
                            // any other response is played from the resolved URL as is.
                            if (contentType.Contains("text") || contentType.Contains("mpegurl") || actualUrl.EndsWith(".m3u")) {
                                using (var sr = new System.IO.StreamReader(res.GetResponseStream())) {
                                    string playlist = sr.ReadToEnd();
                                    string[] lines = playlist.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach(var line in lines) {
                                        if (!line.StartsWith("#") && line.StartsWith("http")) {
                                            actualUrl = line.Trim();
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    } catch(Exception ex) {
                        System.IO.File.AppendAllText("debug.log", "M3U Error: " + ex.Message + "\n");
                    }
                    
                    System.IO.File.AppendAllText("debug.log", "Playing URL: " + actualUrl + "\n");
                    
                    // COM and UI objects are touched on the UI thread; Invoke waits for it while
                    // the background task holds on.
                    this.Dispatcher.Invoke(() => {
                        try {
                            wmpPlayer.URL = actualUrl;
                            wmpPlayer.controls.play();
                            btnPlay.Content = "⏸ STOP";
                            btnPlay.Background = System.Windows.Media.Brushes.DarkRed;
                            btnPlay.IsEnabled = true;
                        } catch (Exception ex) {
                            System.IO.File.AppendAllText("debug.log", "Player Error: " + ex.Message + "\n");
                            btnPlay.Content = "▶ PLAY";
                            btnPlay.Background = System.Windows.Media.Brushes.DarkGreen;
                            btnPlay.IsEnabled = true;
                            isPlaying = false;
                        }
                    });
                });
            }
            else
            {
                // Stopping needs no re-enable, because the button was enabled again once loading
                // finished.
                try { wmpPlayer.controls.stop(); } catch { }
                btnPlay.Content = "▶ PLAY";
                btnPlay.Background = System.Windows.Media.Brushes.DarkGreen;
            }
            // The flip happens right away, before the background load finishes; the player error
            // path above sets the flag back to false.
            isPlaying = !isPlaying;
        }

        /// <summary>
        /// Modal settings dialog with text boxes prefilled from the current fields; Save copies
        /// them back, writes config.txt and restarts the program.
        /// </summary>
        private void ShowSettings()
        {
            var dlg = new Window();
            dlg.Title = "Einstellungen";
            dlg.Width = 350;
            dlg.Height = 500;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dlg.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 40, 40));
            dlg.Foreground = System.Windows.Media.Brushes.White;

            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock { Text = "Monitor (0, 1, 2...):", Margin = new Thickness(0,0,0,5) });
            var txtMonitor = new TextBox { Text = currentMonitorIndex.ToString(), Margin = new Thickness(0,0,0,15) };
            panel.Children.Add(txtMonitor);

            panel.Children.Add(new TextBlock { Text = "Breite (px):", Margin = new Thickness(0,0,0,5) });
            var txtWidth = new TextBox { Text = sidebarWidth.ToString(), Margin = new Thickness(0,0,0,15) };
            panel.Children.Add(txtWidth);
            
            panel.Children.Add(new TextBlock { Text = "Stream URL:", Margin = new Thickness(0,0,0,5) });
            var txtUrl = new TextBox { Text = streamUrl, Margin = new Thickness(0,0,0,15) };
            panel.Children.Add(txtUrl);
            
            panel.Children.Add(new TextBlock { Text = "App Shortcuts (Exe Pfade):", Margin = new Thickness(0,5,0,5), FontWeight = FontWeights.Bold });
            
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            scroll.Content = panel;
            dlg.Content = scroll;

            panel.Children.Add(new TextBlock { Text = "App Shortcuts (Pfad oder adb Befehl | Icon Pfad):", Margin = new Thickness(0,5,0,5), FontWeight = FontWeights.Bold });
            // One box per slot, in the same order as the arrays, so a slot's index is the same in
            // the dialog, the config file and the button grid.
            var txtShortcuts = new TextBox[18];
            for(int i=0;i<18;i++) {
                txtShortcuts[i] = new TextBox { Text = shortcuts[i], Margin = new Thickness(0,0,0,5) };
                panel.Children.Add(txtShortcuts[i]);
            }
            
            panel.Children.Add(new TextBlock { Text = "ADB Befehle (Pfad|Icon|Label):", Margin = new Thickness(0,5,0,5), FontWeight = FontWeights.Bold });
            var txtAdb = new TextBox[9];
            for(int i=0;i<9;i++) {
                txtAdb[i] = new TextBox { Text = adbCommands[i], Margin = new Thickness(0,0,0,5) };
                panel.Children.Add(txtAdb[i]);
            }

            panel.Children.Add(new TextBlock { Text = "Blurred Bilder (Bildpfad|Label|Kopiertext):", Margin = new Thickness(0,5,0,5), FontWeight = FontWeights.Bold });
            var txtImg1 = new TextBox { Text = image1, Margin = new Thickness(0,0,0,5) };
            var txtImg2 = new TextBox { Text = image2, Margin = new Thickness(0,0,0,5) };
            var txtImg3 = new TextBox { Text = image3, Margin = new Thickness(0,0,0,5) };
            var txtImg4 = new TextBox { Text = image4, Margin = new Thickness(0,0,0,15) };
            panel.Children.Add(txtImg1);
            panel.Children.Add(txtImg2);
            panel.Children.Add(txtImg3);
            panel.Children.Add(txtImg4);

            {  
                var btn = new Button { Content = "Speichern (Neustart erforderlich)", Height = 30, Background = System.Windows.Media.Brushes.DarkGreen, Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0,10,0,0) };
                btn.Click += (s, e) => {
                    // TryParse writes 0 when the text does not parse, so "abc" as a monitor index
                    // selects monitor 0; a width that does not parse keeps the current width.
                    int.TryParse(txtMonitor.Text, out currentMonitorIndex);
                    if (int.TryParse(txtWidth.Text, out int newWidth)) sidebarWidth = newWidth;
                    streamUrl = txtUrl.Text;
                    
                    for(int i=0;i<18;i++) { shortcuts[i] = txtShortcuts[i].Text; }
                    image1 = txtImg1.Text;
                    image2 = txtImg2.Text;
                    image3 = txtImg3.Text;
                    image4 = txtImg4.Text;
                    for(int i=0;i<9;i++) { adbCommands[i] = txtAdb[i].Text; }
                    
                    // The new process started next reads the saved file and rebuilds the layout
                    // from it before this instance shuts down.
                    SaveConfig();
                    dlg.Close();
                    System.Diagnostics.Process.Start(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    System.Windows.Application.Current.Shutdown();
                };
                panel.Children.Add(btn);

                // ShowDialog blocks until the dialog closes, either through Save or through the
                // window's close button, which discards the edits.
                dlg.ShowDialog();
            }
        }

        /// <summary>
        /// Runs every second on the UI thread and refreshes clock, CPU load and temperature, RAM,
        /// disks and network.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Zeit
            lblTime.Text = DateTime.Now.ToString("HH:mm:ss");
            lblDate.Text = DateTime.Now.ToString("dd. MMMM yyyy");

            // CPU
            string cpuVal = "N/A";
            if (cpuCounter != null)
            {
                // NextValue returns the average load since the previous call, roughly the last
                // second here, shown as a whole percent.
                cpuVal = string.Format("{0:0}%", cpuCounter.NextValue());
            }
            
            // Try to read temperature from LibreHardwareMonitor Sensor
            string tempStr = "";
            if(cpuHardware != null) {
                try {
                    // The sensor values only change after the hardware has been updated, so this
                    // must run before Value is read.
                    cpuHardware.Update();
                } catch { }
            }
            
            float tempVal = 0;
            if(cpuTempSensor != null) {
                // A sensor without a reading yields null, which is treated as 0 and triggers the
                // fallback below.
                tempVal = cpuTempSensor.Value ?? 0;
            }
            
            // Backup logic if native sensor isn't supported
            if(tempVal <= 0) {
                tempVal = GetWmiTemperature();
            }
            
            // Without a positive value from any source the temperature is left out, and the label
            // shows only the load.
            if(tempVal > 0) tempStr = string.Format(" @ {0:0}°C", tempVal);
            
            lblCpu.Text = $"CPU: {cpuVal}{tempStr}";

            // RAM
            var ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
            // Bytes are divided by 2^30: 17,179,869,184 bytes total shows as 16.0 GB.
            ulong totalRam = ci.TotalPhysicalMemory;
            ulong availRam = ci.AvailablePhysicalMemory;
            ulong usedRam = totalRam - availRam;
            
            lblRam.Text = string.Format("RAM: {0:F1} GB / {1:F1} GB", usedRam / (1024.0 * 1024 * 1024), totalRam / (1024.0 * 1024 * 1024));
            
            // Disks
            UpdateDisks();

            // Network
            UpdateNetwork();
        }

        /// <summary>
        /// Fallback temperature source: first a named memory-mapped file published by another
        /// running process, then the WMI thermal zone counter; 0 means no reading was found.
        /// </summary>
        private float GetWmiTemperature()
        {
            // 1. Check if Core Temp app is running and exposing Memory Mapped File
            try {
                using (var mmf = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting("CoreTempMappingObject")) {
                    using (var accessor = mmf.CreateViewAccessor()) {
                        // Reads a float at a fixed offset of the mapping and accepts it only
                        // between 0 and 150 degrees; other values fall through to WMI.
                        float coreTemp = accessor.ReadSingle(28);
                        if (coreTemp > 0 && coreTemp < 150) return coreTemp;
                    }
                }
            } catch {}

            // 2. Fallback: Thermal Zone Info via WMI
            try 
            {
                using (var searcher = new System.Management.ManagementObjectSearcher("root\\cimv2", "SELECT * FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation"))
                {
                    foreach (System.Management.ManagementObject obj in searcher.Get())
                    {
                        // The counter reports kelvin: 320 K gives 46.85 °C, and only the first
                        // thermal zone returned is used.
                        double kelvin = Convert.ToDouble(obj["Temperature"].ToString());
                        return (float)(kelvin - 273.15);
                    }
                }
            } 
            catch (Exception ex)
            {
                System.IO.File.AppendAllText("debug.log", "PerfCounter Error: " + ex.Message + "\n");
            }
            // Timer_Tick takes 0 as "no temperature" and drops the temperature text from the CPU
            // label.
            return 0; // Fallback failed (Requires external driver)
        }

        /// <summary>
        /// Rebuilds the disk list on every tick, so drives that are added or removed show up within
        /// a second.
        /// </summary>
        private void UpdateDisks()
        {
            disksPanel.Children.Clear();
            var drives = System.IO.DriveInfo.GetDrives();
            foreach (var d in drives)
            {
                // Drives that are not ready, such as empty card readers or optical drives, are
                // skipped because their size queries would fail.
                if (d.IsReady)
                {
                    // Example: a 512,110,190,592-byte drive with 112,110,190,592 bytes free shows
                    // as "C:\ 372.5 GB / 476.9 GB".
                    double totalGb = d.TotalSize / (1024.0 * 1024 * 1024);
                    double freeGb = d.TotalFreeSpace / (1024.0 * 1024 * 1024);
                    double usedGb = totalGb - freeGb;

                    var tb = new TextBlock
                    {
                        Text = string.Format("{0} {1:F1} GB / {2:F1} GB", d.Name, usedGb, totalGb),
                        FontSize = 14,
                        Margin = new Thickness(0, 5, 0, 0)
                    };
                    disksPanel.Children.Add(tb);
                }
            }
        }

        /// <summary>
        /// Turns the change in summed IPv4 byte counters since the last tick into KB/s, then shows
        /// the internal and external addresses.
        /// </summary>
        private void UpdateNetwork()
        {
            long currentSent = 0;
            long currentReceived = 0;
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var ni in interfaces)
            {
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    var stats = ni.GetIPv4Statistics();
                    currentSent += stats.BytesSent;
                    currentReceived += stats.BytesReceived;
                }
            }

            // The interval is taken as one second, the timer period, so a delayed tick reads
            // higher than the true rate.
            long deltaSent = currentSent - lastBytesSent;
            long deltaReceived = currentReceived - lastBytesReceived;
            
            lastBytesSent = currentSent;
            lastBytesReceived = currentReceived;

            // KB/s
            long kbpsSent = deltaSent / 1024;
            // Integer division: 2,560,000 bytes in a second shows as 2500 KB/s, and anything under
            // 1024 bytes shows as 0.
            long kbpsRecv = deltaReceived / 1024;
            
            lblNet.Text = string.Format("↓ {0} KB/s   ↑ {1} KB/s", kbpsRecv, kbpsSent);
            
            // The internal address is looked up only once, on the first tick, while the field
            // still holds the "Lade..." sentinel.
            if(internalIp == "Lade...") {
                // Get internal IP
                internalIp = "N/A";
                // The inner break stops at each interface's first IPv4 address, but the outer loop
                // goes on, so the result comes from the last up, non-loopback interface that has
                // one.
                foreach (var ni in interfaces.Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                {
                    foreach (var ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            internalIp = ip.Address.ToString();
                            break;
                        }
                    }
                }
            }
            
            // externalIp may still read "Lade..." until the background lookup finishes; the new
            // value appears on the next tick.
            lblIp.Text = string.Format("Intern: {0}\nExtern: {1}", internalIp, externalIp);
        }

        /// <summary>
        /// Runs on a worker thread started by the constructor and writes its result or an error
        /// text into externalIp, which the tick shows.
        /// </summary>
        private void FetchExternalIp()
        {
            try
            {
                // Set again because this can run before or alongside the constructor's setting and
                // the service uses HTTPS.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                using (var client = new System.Net.WebClient())
                {
                    // The service answers with the plain address as text; Trim removes any
                    // trailing line break.
                    externalIp = client.DownloadString("https://api.ipify.org").Trim();
                }
            }
            catch (Exception ex)
            {
                // The error text itself appears in the sidebar in place of the address.
                externalIp = "Error: " + ex.Message; // Fallback for debugging
            }
        }

        /// <summary>
        /// Reads config.txt from the program folder by position; files with fewer than three lines
        /// leave all defaults untouched.
        /// </summary>
        private void LoadConfig() {
            string configPath = AppDomain.CurrentDomain.BaseDirectory + "config.txt";
            if(System.IO.File.Exists(configPath)) {
                string[] lines = System.IO.File.ReadAllLines(configPath);
                if(lines.Length >= 3) {
                    // Accepts either a bare value or "key=value": "monitor=1" yields "1".
                    string monitorText = lines[0].Contains("=") ? lines[0].Split('=')[1] : lines[0];
                    string widthText = lines[1].Contains("=") ? lines[1].Split('=')[1] : lines[1];
                    string urlText = lines[2];
                    int eqIndex = urlText.IndexOf('=');
                    int schemeIndex = urlText.IndexOf("://");
                    if (eqIndex >= 0 && (schemeIndex < 0 || eqIndex < schemeIndex)) urlText = urlText.Substring(eqIndex + 1);

                    // A monitor index that does not parse sets the field to 0; a width that does
                    // not parse keeps the default.
                    int.TryParse(monitorText, out currentMonitorIndex);
                    if (int.TryParse(widthText, out int loadedWidth)) sidebarWidth = loadedWidth;
                    streamUrl = urlText;
                    // Shortcut slots beyond the end of the file become empty strings; image
                    // entries beyond it keep their current values.
                    for(int i=0;i<18;i++) {
                        if (lines.Length > 3 + i) shortcuts[i] = lines[3 + i];
                        else shortcuts[i] = "";
                    }
                    if (lines.Length > 21) image1 = lines[21];
                    if (lines.Length > 22) image2 = lines[22];
                    
                    // ADB commands follow at 23 to 31, and the last two images at 32 and 33.
                    for(int i=0;i<9;i++) {
                        if (lines.Length > 23 + i) adbCommands[i] = lines[23 + i];
                        else adbCommands[i] = "";
                    }
                    
                    // Together, these positions give the full 34-line file that SaveConfig writes.
                    if (lines.Length > 32) image3 = lines[32];
                    if (lines.Length > 33) image4 = lines[33];
                }
            }
        }

        /// <summary>
        /// Writes the same 34-line order that LoadConfig reads, as bare values without keys; both
        /// methods must change together, or every later field shifts.
        /// </summary>
        private void SaveConfig() {
            var lines = new System.Collections.Generic.List<string>();
            lines.Add(currentMonitorIndex.ToString());
            lines.Add(sidebarWidth.ToString());
            lines.Add(streamUrl);
            // Slots that were never loaded are still null, so ?? writes an empty line to keep the
            // positions intact.
            for(int i=0;i<18;i++) lines.Add(shortcuts[i] ?? "");
            lines.Add(image1 ?? "");
            lines.Add(image2 ?? "");
            for(int i=0;i<9;i++) lines.Add(adbCommands[i] ?? "");
            lines.Add(image3 ?? "");
            lines.Add(image4 ?? "");
            // WriteAllLines replaces the whole file.
            System.IO.File.WriteAllLines(AppDomain.CurrentDomain.BaseDirectory + "config.txt", lines.ToArray());
        }

        [DllImport("winmm.dll")]
        private static extern long mciSendString(string strCommand, string strReturn, int iReturnLength, IntPtr hwndCallback);

        /// <summary>
        /// Sequential layout lets the marshaler pass the fields in declaration order, as
        /// SHAppBarMessage expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct APPBARDATA
        {
            /// <summary>
            /// Must hold the marshaled struct size, which every caller sets through Marshal.SizeOf.
            /// </summary>
            public int cbSize;
            public IntPtr hWnd;
            public int uCallbackMessage;
            public int uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        /// <summary>
        /// Rectangle in physical screen pixels, with right and bottom as edge coordinates, so width
        /// is right minus left.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }
    }
}
