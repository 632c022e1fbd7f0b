/*
 * Collects capture settings from the form, checks them as the user types, and launches an external
 * capture core through CaptureMonitor with a command line built from those settings.
 * CaptureMonitor raises Started, Running, Stopped and Error events carrying status messages, and
 * each handler moves onto the UI thread to update the status panel, the log and the per-adapter
 * rate readouts. A one-second DispatcherTimer separately polls AdapterMonitor for the selected
 * adapter's total traffic. LicenseManager decides whether trial limits apply: they narrow the
 * duration and size choices and stop a running capture once time, packet count or file size
 * crosses a threshold. A language switch rebuilds every translated label and combo box and then
 * applies these limits again.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.Security.Principal;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Linq;

namespace NexusPacketSniffer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared translation source; besides the labels, its IsChinese and CurrentLanguage flags
        /// choose between the inline Chinese and English strings throughout this class.
        /// </summary>
        private readonly Translation _trans;
        private readonly AdapterMonitor _adapterMonitor;
        private readonly CaptureMonitor _captureMonitor;
        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// Created in the constructor and stopped in OnClosing on both of its paths; between those
        /// points it ticks once per second whether or not a capture is running.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _statsTimer;
        
        /// <summary>
        /// Path of the .pcap that the most recent start pointed the core at. It is set before the
        /// core launches, used by the open-folder selection and by the delete-last action, and
        /// cleared when that file is deleted.
        /// </summary>
        private string _lastCapturedPcapFile = null;
        /// <summary>
        /// Written only by CheckAdminStatus; while it is false, ValidateInput keeps the Start
        /// button disabled.
        /// </summary>
        private bool _isAdmin = false;
        /// <summary>
        /// Set when the Running handler stops a capture for crossing a trial limit, so the Stopped
        /// handler shows the trial message instead of the core's own reason. It is cleared on every
        /// start.
        /// </summary>
        private bool _trialLimitReached = false;

        // Colors
        private static readonly System.Windows.Media.Brush TealBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 184, 166));
        /// <summary>
        /// Both brushes are static and shared; teal marks the capturing status, red marks errors
        /// and the stopping state during close.
        /// </summary>
        private static readonly System.Windows.Media.Brush DangerBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));

        /// <summary>
        /// Cumulative byte count from the previous Running message and the local time it arrived.
        /// The difference between consecutive messages gives the captured rate, and both are reset
        /// before and at each start.
        /// </summary>
        private double _lastCoreBytes = 0;
        private DateTime _lastCoreTime = DateTime.UtcNow;

        /// <summary>
        /// Last cumulative captured-byte count seen for each interface index in the core's ifaces
        /// map. All interfaces share the single _lastIfaceTime timestamp below, not one time each.
        /// </summary>
        private Dictionary<int, long> _lastIfaceBytes = new Dictionary<int, long>();
        private DateTime _lastIfaceTime = DateTime.UtcNow;

        /// <summary>
        /// Operating-system IPv4 byte totals (received plus sent) keyed by NetworkInterface.Id,
        /// each with its own sample time, used for the overall rate shown beside the captured rate.
        /// </summary>
        private Dictionary<string, long> _lastOverallBytes = new Dictionary<string, long>();
        private Dictionary<string, DateTime> _lastOverallTime = new Dictionary<string, DateTime>();

        public MainWindow()
        {
            InitializeComponent();

            // The services are created before any control value is set, because setting text or
            // selections below fires change handlers that read them.
            _trans = TranslationManager.Current;
            _adapterMonitor = new AdapterMonitor();
            _captureMonitor = new CaptureMonitor();
            _licenseManager = new LicenseManager();

            // Abort startup if the blacklist configuration is not valid
            if (!_licenseManager.IsBlacklistValid)
            {
                // When this check fails the constructor returns right after asking the application
                // to shut down, so the events, timer and labels below are never set up. The shutdown
                // still closes this window and runs OnClosing, which then finds no timer to stop.
                MessageBox.Show("系統組態元件毀損或遺失 (netconfig.bin)，請重新安裝程式。", "系統錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
                System.Windows.Application.Current.Shutdown();
                return;
            }

            // Bind DataContext for translations
            this.DataContext = _trans;

            // Initialize UI Strings
            InitializeLanguageText();

            // Admin status must be known before any ValidateInput call decides whether Start can
            // be enabled.
            CheckAdminStatus();
            // Fills the output folder and the protocol, duration and size combo boxes; setting the
            // folder text already raises TextChanged and thus ValidateInput.
            InitializeDefaultSettings();
            LoadAdapters();
            
            // Apply restrictions after widgets are populated
            ApplyLicenseRestrictions();

            // Wire CaptureMonitor events
            _captureMonitor.Started += CaptureMonitor_Started;
            // Each of these handlers wraps its work in Dispatcher.Invoke, so the monitor can raise
            // them from any thread.
            _captureMonitor.Running += CaptureMonitor_Running;
            _captureMonitor.Stopped += CaptureMonitor_Stopped;
            _captureMonitor.Error += CaptureMonitor_Error;
            // AddLog does its own dispatching, so it can be attached directly as the log handler.
            _captureMonitor.LogMessage += AddLog;

            // Start stats timer
            _statsTimer = new System.Windows.Threading.DispatcherTimer();
            _statsTimer.Interval = TimeSpan.FromSeconds(1);
            _statsTimer.Tick += StatsTimer_Tick;
            _statsTimer.Start();

            // One last pass sets the field highlights and the Start button for the startup state,
            // after licensing has adjusted the selections.
            ValidateInput();
        }

        /// <summary>
        /// Rewrites every fixed label from the current translation. It runs at startup and on each
        /// language switch, and ends by setting the status line to the capturing text while a capture
        /// runs and to the waiting text otherwise.
        /// </summary>
        private void InitializeLanguageText()
        {
            TxtSubtitle.Text = _trans.Subtitle;
            LblAdapter.Text = _trans.LabelAdapter;
            ChkLocalOnly.Content = _trans.LabelLocalOnly;
            ChkExcludeBroadcast.Content = _trans.LabelExcludeBroadcast;
            LblSourceIp.Text = _trans.LabelSourceIp;
            LblDestinationIp.Text = _trans.LabelDestinationIp;
            ChkDstLocal.Content = _trans.LabelDestinationLocal;
            LblAnyPort.Text = _trans.LabelAnyPort;
            LblProtocol.Text = _trans.LabelProtocol;
            LblSourcePort.Text = _trans.LabelSourcePort;
            LblDestinationPort.Text = _trans.LabelDestinationPort;
            LblDuration.Text = _trans.LabelDuration;
            LblMaxFile.Text = _trans.LabelMaxFile;
            LblOutputFolder.Text = _trans.LabelOutputFolder;
            TxtFilterHelp.Text = _trans.FilterHelp;
            TxtStopHelp.Text = _trans.StopHelp;
            LblStatus.Text = _trans.LabelStatus;
            LblElapsedTime.Text = _trans.LabelElapsedTime;
            LblCapturedSpeed.Text = _trans.LabelCapturedSpeed;
            LblAdapterSpeed.Text = _trans.LabelAdapterSpeed;
            LblPackets.Text = _trans.LabelPackets;
            LblStopReason.Text = _trans.LabelStopReason;
            LblLog.Text = _trans.LabelLog;
            BtnStart.Content = _trans.BtnStart;
            BtnStop.Content = _trans.BtnStop;
            BtnOpenFolder.Content = _trans.BtnOpenFolder;
            BtnDelete.Content = _trans.BtnDelete;
            LblActiveAdapters.Text = _trans.LabelActiveAdapters;
            TxtActiveAdapters.Text = "N/A";

            if (_captureMonitor.IsRunning) UpdateStatusUI(_trans.StatusCapturing, TealBrush);
            else UpdateStatusUI(_trans.StatusWait, System.Windows.Media.Brushes.SlateGray);
        }

        /// <summary>
        /// Uses the Windows role check on the current identity to decide elevation; any exception
        /// while checking counts as not elevated. The badge then turns green with the elevated text
        /// or red with the admin-required text.
        /// </summary>
        private void CheckAdminStatus()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    _isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                _isAdmin = false;
            }

            if (_isAdmin)
            {
                BdrAdminBadge.Background = new SolidColorBrush(Color.FromRgb(209, 250, 229));
                BdrAdminBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                EllAdminDot.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                TxtAdminStatus.Text = _trans.AdminElevated;
                TxtAdminStatus.Foreground = new SolidColorBrush(Color.FromRgb(6, 95, 70));
            }
            else
            {
                BdrAdminBadge.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                BdrAdminBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                EllAdminDot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                TxtAdminStatus.Text = _trans.AdminRequired;
                TxtAdminStatus.Foreground = new SolidColorBrush(Color.FromRgb(153, 27, 27));
            }
        }

        /// <summary>
        /// The default output folder is a subfolder of the current user's desktop; it is only
        /// created when a capture starts or the folder is opened.
        /// </summary>
        private void InitializeDefaultSettings()
        {
            string defaultPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Nexus Packet Sniffer");
            TxtOutputFolder.Text = defaultPath;

            // Populate Translated ComboBoxes
            RefreshComboBoxTranslations();
        }

        /// <summary>
        /// Rebuilds the adapter list with a synthetic first entry followed by AdapterMonitor's
        /// adapters, then reselects what was chosen before. It runs at startup and again on a
        /// language switch so the first entry's label is retranslated.
        /// </summary>
        private void LoadAdapters()
        {
            if (ComboAdapter == null) return;

            // Preserve current selection if possible
            int? prevIfIndex = (ComboAdapter.SelectedItem as AdapterInfo)?.IfIndex;

            ComboAdapter.Items.Clear();
            string allText = _trans.IsChinese ? "全部網卡" : "All adapters";
            // IfIndex -1 is the sentinel that StatsTimer_Tick, BtnStart_Click,
            // ComboAdapter_SelectionChanged and UpdateActiveAdaptersUI all read as all adapters.
            ComboAdapter.Items.Add(new AdapterInfo { Name = allText, IfIndex = -1 });

            var list = _adapterMonitor.GetAdapters();
            foreach (var a in list)
            {
                ComboAdapter.Items.Add(a);
            }

            // Items are new objects, so the previous choice is matched by IfIndex, not by
            // reference. If that adapter is gone, or nothing was selected, index 0 (all adapters)
            // is chosen; setting SelectedIndex fires ComboAdapter_SelectionChanged.
            int selIdx = 0;
            if (prevIfIndex != null)
            {
                for (int i = 0; i < ComboAdapter.Items.Count; i++)
                {
                    if (ComboAdapter.Items[i] is AdapterInfo item && item.IfIndex == prevIfIndex)
                    {
                        selIdx = i;
                        break;
                    }
                }
            }
            ComboAdapter.SelectedIndex = selIdx;
        }

        /// <summary>
        /// For the all-adapters sentinel, and when nothing is selected, null is passed to
        /// UpdateStatistics. The returned triple is read as total, in and out and formatted as bits
        /// per second; a null result shows the unavailable text.
        /// </summary>
        private void StatsTimer_Tick(object sender, EventArgs e)
        {
            var selected = ComboAdapter.SelectedItem as AdapterInfo;
            var stats = _adapterMonitor.UpdateStatistics(selected?.IfIndex == -1 ? null : selected);
            if (stats != null)
            {
                // Total, In, Out
                string total = FormatSpeed(stats.Item1);
                string inS = FormatSpeed(stats.Item2);
                string outS = FormatSpeed(stats.Item3);
                TxtAdapterSpeed.Text = _trans.IsChinese ? $"{total}\n(入 {inS} / 出 {outS})" : $"{total}\n(In {inS} / Out {outS})";
            }
            else
            {
                TxtAdapterSpeed.Text = _trans.IsChinese ? "無法讀取" : "Unavailable";
            }
        }

        /// <summary>
        /// Uses decimal steps of 1000 with two decimals, so 2,500,000 gives "2.50 Mbps". Below 1000
        /// the value is cast to int, which drops the fraction: 999.9 shows as "999 bps".
        /// </summary>
        private string FormatSpeed(double bps)
        {
            if (bps >= 1_000_000_000) return $"{bps / 1_000_000_000:0.00} Gbps";
            if (bps >= 1_000_000) return $"{bps / 1_000_000:0.00} Mbps";
            if (bps >= 1000) return $"{bps / 1000:0.00} Kbps";
            return $"{(int)bps} bps";
        }

        /// <summary>
        /// Uses binary steps of 1024, so 1536 bytes gives "1.50 KB" and 10,485,760 bytes gives
        /// "10.00 MB"; anything under 1024 is shown in whole bytes.
        /// </summary>
        private string FormatSize(long bytes)
        {
            if (bytes >= 1024L * 1024L * 1024L) return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.00} GB";
            if (bytes >= 1024L * 1024L) return $"{bytes / (1024.0 * 1024.0):0.00} MB";
            if (bytes >= 1024L) return $"{bytes / 1024.0:0.00} KB";
            return $"{bytes} B";
        }

        /// <summary>
        /// Address family of a filter entry; None means the box was empty and imposes no family.
        /// </summary>
        private enum IpFilterVersion
        {
            None,
            IPv4,
            IPv6
        }

        /// <summary>
        /// Empty or whitespace text is valid with version None. Text containing '%' is rejected
        /// outright, so an IPv6 zone such as "fe80::1%3" fails. IPv4 accepts a full dotted address,
        /// a trailing wildcard or a short prefix: "10.1" and "192.168.*" both give IPv4, while
        /// "fe80::1" gives IPv6.
        /// </summary>
        private static bool TryValidateIpFilter(string text, out IpFilterVersion version)
        {
            version = IpFilterVersion.None;
            string t = text.Trim();
            if (string.IsNullOrEmpty(t)) return true;
            if (t.Contains('%')) return false;

            if (IsStrictIpv4(t) || IsIpv4Wildcard(t) || IsIpv4PrefixShorthand(t))
            {
                version = IpFilterVersion.IPv4;
                return true;
            }

            // IPAddress.TryParse also accepts some colon-free forms. Requiring a ':' and the
            // InterNetworkV6 family keeps this branch to real IPv6 text; anything else ends up
            // invalid.
            if (t.Contains(':') && IPAddress.TryParse(t, out IPAddress ip) && ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                version = IpFilterVersion.IPv6;
                return true;
            }

            return false;
        }

        private static bool IsStrictIpv4(string value)
        {
            var octets = value.Split('.');
            if (octets.Length != 4) return false;
            return octets.All(IsIpv4Octet);
        }

        /// <summary>
        /// One to three plain octets with no wildcard, such as "10", "10.0" or "172.16.5".
        /// Four-part text is left to IsStrictIpv4.
        /// </summary>
        private static bool IsIpv4PrefixShorthand(string value)
        {
            if (value.Contains('*')) return false;
            var octets = value.Split('.');
            if (octets.Length < 1 || octets.Length > 3) return false;
            return octets.All(IsIpv4Octet);
        }

        /// <summary>
        /// Wildcards may only trail: at least one concrete octet must lead, and no concrete octet
        /// may follow a '*'. "192.168.*" (two concrete) and "10.*.*.*" pass. "*.1" fails because a
        /// concrete octet follows the wildcard, and a lone "*" fails the two-to-four part count.
        /// </summary>
        private static bool IsIpv4Wildcard(string value)
        {
            if (!value.Contains('*')) return false;
            var octets = value.Split('.');
            if (octets.Length < 2 || octets.Length > 4) return false;

            bool wildSeen = false;
            int concrete = 0;
            foreach (var octet in octets)
            {
                if (octet == "*")
                {
                    wildSeen = true;
                    continue;
                }
                if (wildSeen || !IsIpv4Octet(octet)) return false;
                concrete++;
            }
            return wildSeen && concrete > 0 && concrete < 4;
        }

        /// <summary>
        /// The octet must parse as an int in 0 to 255; empty parts such as those in "10..1" fail
        /// the parse.
        /// </summary>
        private static bool IsIpv4Octet(string value)
        {
            return int.TryParse(value, out int octet) && octet >= 0 && octet <= 255;
        }

        /// <summary>
        /// Local-only and destination-local exclude each other. Checking local-only clears and
        /// disables both IP boxes and unchecks destination-local. Setting IsChecked from code does
        /// not raise Click, so ChkDstLocal_Click does not run.
        /// </summary>
        private void ChkLocalOnly_Click(object sender, RoutedEventArgs e)
        {
            if (ChkLocalOnly.IsChecked == true)
            {
                // Local only: both IP boxes cleared and disabled, destination-local unchecked
                TxtSourceIp.Text = "";
                TxtSourceIp.IsEnabled = false;
                TxtDestinationIp.Text = "";
                TxtDestinationIp.IsEnabled = false;
                ChkDstLocal.IsChecked = false;
            }
            else
            {
                // Empty or normal mode
                TxtSourceIp.IsEnabled = true;
                // Re-enable TxtDestinationIp unless ChkDstLocal is checked
                if (ChkDstLocal.IsChecked != true)
                {
                    // The destination box stays disabled while destination-local is checked,
                    // because that option replaces a typed destination.
                    TxtDestinationIp.IsEnabled = true;
                }
            }
            ValidateInput();
        }

        /// <summary>
        /// Checking destination-local clears and disables the destination box, unchecks local-only
        /// and gives the source box back. Unchecking re-enables the destination box only if
        /// local-only is not checked.
        /// </summary>
        private void ChkDstLocal_Click(object sender, RoutedEventArgs e)
        {
            if (ChkDstLocal.IsChecked == true)
            {
                // Destination-local checked: TxtDestinationIp cleared and disabled
                TxtDestinationIp.Text = "";
                TxtDestinationIp.IsEnabled = false;
                ChkLocalOnly.IsChecked = false;
                TxtSourceIp.IsEnabled = true;
            }
            else
            {
                // Unchecked
                if (ChkLocalOnly.IsChecked != true)
                {
                    TxtDestinationIp.IsEnabled = true;
                }
            }
            ValidateInput();
        }

        private void ChkExcludeBroadcast_Click(object sender, RoutedEventArgs e)
        {
            ValidateInput();
        }

        private void ComboProtocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ValidateInput();
        }

        /// <summary>
        /// Tag 0 marks the custom entry, which shows the free-text size box. Any real size hides
        /// the box and empties it, so the box starts blank when shown again. While Items.Clear runs
        /// during a rebuild, SelectedItem is null and only the validation runs.
        /// </summary>
        private void ComboMaxFile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboMaxFile.SelectedItem is ComboBoxItem item)
            {
                if (item.Tag is int val)
                {
                    if (val == 0)
                    {
                        TxtCustomMaxFile.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        TxtCustomMaxFile.Visibility = Visibility.Collapsed;
                        TxtCustomMaxFile.Text = "";
                    }
                }
            }

            ValidateInput();
        }

        private void ComboAdapter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early while any of these fields is still unassigned, since this handler can
            // fire while the window is being built.
            if (ComboAdapter == null || TxtActiveAdapters == null || _trans == null || _captureMonitor == null) return;

            var selected = ComboAdapter.SelectedItem as AdapterInfo;
            if (selected != null)
            {
                if (selected.IfIndex >= 0)
                {
                    TxtActiveAdapters.Text = selected.Name;
                }
                else if (!_captureMonitor.IsRunning)
                {
                    TxtActiveAdapters.Text = _trans.IsChinese ? "全部網卡" : "All adapters";
                }
            }

            ValidateInput();
        }

        private void InputFields_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateInput();
        }

        /// <summary>
        /// Checks every field, tints invalid ones light red and clears the tint on valid or skipped
        /// ones, then returns overall validity. Disabled IP boxes are skipped, so local-only mode
        /// passes with both empty. Start is enabled only when valid, elevated and not running.
        /// </summary>
        private bool ValidateInput()
        {
            bool isValid = true;

            IpFilterVersion sourceIpVer = IpFilterVersion.None;
            if (TxtSourceIp.IsEnabled && !string.IsNullOrWhiteSpace(TxtSourceIp.Text))
            {
                if (!TryValidateIpFilter(TxtSourceIp.Text, out sourceIpVer))
                {
                    TxtSourceIp.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                    isValid = false;
                }
                else
                {
                    TxtSourceIp.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                }
            }
            else
            {
                TxtSourceIp.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            }

            IpFilterVersion dstIpVer = IpFilterVersion.None;
            if (TxtDestinationIp.IsEnabled && !string.IsNullOrWhiteSpace(TxtDestinationIp.Text))
            {
                if (!TryValidateIpFilter(TxtDestinationIp.Text, out dstIpVer))
                {
                    TxtDestinationIp.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                    isValid = false;
                }
                else
                {
                    TxtDestinationIp.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                }
            }
            else
            {
                TxtDestinationIp.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            }

            if (sourceIpVer != IpFilterVersion.None && dstIpVer != IpFilterVersion.None && sourceIpVer != dstIpVer)
            {
                TxtSourceIp.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                TxtDestinationIp.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                isValid = false;
            }

            // For bool, &= evaluates every call instead of stopping at the first failure, so each
            // port box gets its own highlight.
            isValid &= ValidatePortField(TxtAnyPort);
            isValid &= ValidatePortField(TxtSourcePort);
            isValid &= ValidatePortField(TxtDestinationPort);

            // Custom MaxFile
            if (TxtCustomMaxFile.Visibility == Visibility.Visible)
            {
                // Only checked while visible. The value must be a whole number of MB above zero,
                // so "0", "-5" and "1.5" are flagged.
                if (!int.TryParse(TxtCustomMaxFile.Text.Trim(), out int customVal) || customVal <= 0)
                {
                    TxtCustomMaxFile.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                    isValid = false;
                }
                else
                {
                    TxtCustomMaxFile.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                }
            }

            // Output folder check
            if (string.IsNullOrWhiteSpace(TxtOutputFolder.Text))
            {
                TxtOutputFolder.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                isValid = false;
            }
            else
            {
                TxtOutputFolder.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            }

            // Admin condition on start button
            if (!_isAdmin)
            {
                // Without elevation the form is never valid, which also makes BtnStart_Click
                // return at its first check.
                isValid = false;
            }

            if (BtnStart != null)
            {
                BtnStart.IsEnabled = isValid && !_captureMonitor.IsRunning;
            }
            return isValid;
        }

        /// <summary>
        /// Empty text means no port filter. Otherwise each comma-separated entry must be 1 to
        /// 65535, with spaces around entries allowed: "80, 443" passes, but "0", "80,,443", a
        /// trailing comma or text made only of spaces fail.
        /// </summary>
        private bool ValidatePortField(TextBox box)
        {
            if (string.IsNullOrEmpty(box.Text))
            {
                box.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                return true;
            }
            
            string[] segments = box.Text.Split(',');
            foreach (var seg in segments)
            {
                if (string.IsNullOrWhiteSpace(seg) || !int.TryParse(seg.Trim(), out int port) || port < 1 || port > 65535)
                {
                    box.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 226, 226));
                    return false;
                }
            }
            
            box.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            return true;
        }

        /// <summary>
        /// Dispatcher.Invoke runs the append on the UI thread and waits for it, so monitor events
        /// on other threads can log directly. Each entry gets a local timestamp and the list
        /// scrolls to the newest line.
        /// </summary>
        private void AddLog(string msg)
        {
            base.Dispatcher.Invoke(() =>
            {
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                ListLogs.Items.Add($"[{timestamp}] {msg}");
                if (ListLogs.Items.Count > 0)
                {
                    ListLogs.ScrollIntoView(ListLogs.Items[ListLogs.Items.Count - 1]);
                }
            });
        }

        private void UpdateStatusUI(string text, System.Windows.Media.Brush color)
        {
            TxtStatus.Text = text;
            TxtStatus.Foreground = color;
        }

        /// <summary>
        /// The folder picker starts in the current folder text; cancelling leaves the text
        /// unchanged.
        /// </summary>
        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = _trans.LabelOutputFolder,
                InitialDirectory = TxtOutputFolder.Text
            };

            if (dialog.ShowDialog() == true)
            {
                TxtOutputFolder.Text = dialog.FolderName;
            }
        }

        private async void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            // Runs the checks again, since the button can be clicked only once but state can
            // change between enabling and clicking.
            if (!ValidateInput()) return;
            // A missing core executable stops the start before any folder or file is touched.
            string corePath = App.CorePath;
            if (!File.Exists(corePath))
            {
                MessageBox.Show(_trans.IsChinese ? "找不到封包側錄核心檔: " + corePath : "Capture core not found at: " + corePath,
                                _trans.TitleWarning, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Setup output file
            string outFolder = TxtOutputFolder.Text.Trim();
            // Any failure to create the output folder aborts the start with a message, so the core
            // is never pointed at a folder that isn't there.
            try
            {
                if (!Directory.Exists(outFolder))
                {
                    Directory.CreateDirectory(outFolder);
                }
            }
            catch
            {
                MessageBox.Show(_trans.MsgDirCreateError, _trans.TitleWarning, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            AdapterInfo selectedAdapter = ComboAdapter.SelectedItem as AdapterInfo;
            int ifIndex = selectedAdapter?.IfIndex ?? -1;
            // The file name carries the adapter. Characters invalid in file names and spaces
            // become '_', the name is capped at 80 characters and the index is appended, so
            // adapter "Wi-Fi 2" with index 12 gives "Wi-Fi_2_if12". The all-adapters choice uses
            // "all_adapters".
            string adapterSuffix = "all_adapters";
            if (ifIndex >= 0 && selectedAdapter != null)
            {
                string safeName = selectedAdapter.Name;
                foreach (char c in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(c, '_');
                safeName = safeName.Replace(' ', '_');
                if (safeName.Length > 80) safeName = safeName.Substring(0, 80);
                adapterSuffix = $"{safeName}_if{ifIndex}";
            }
            // Local time to the second goes in the name. If that file already exists, suffixes
            // _001, _002 and so on up to _999 are tried in turn.
            string baseName = $"capture_{DateTime.Now:yyyyMMdd_HHmmss}_{adapterSuffix}";
            string pcapPath = Path.Combine(outFolder, baseName + ".pcap");
            int counter = 1;
            while (File.Exists(pcapPath) && counter <= 999)
            {
                pcapPath = Path.Combine(outFolder, baseName + "_" + counter.ToString("D3") + ".pcap");
                counter++;
            }

            // Build arguments
            var argsList = new List<string>();
            // A concrete adapter is chosen by its interface index; the sentinel sends the
            // all-adapters option instead.
            if (ifIndex >= 0)
            {
                argsList.Add($"--ifidx {ifIndex}");
            }
            else
            {
                argsList.Add("--adapter all");
            }

            if (ChkLocalOnly.IsChecked == true) argsList.Add("--local-only");
            if (ChkDstLocal.IsChecked == true) argsList.Add("--destination-local");
            if (ChkExcludeBroadcast.IsChecked == true) argsList.Add("--exclude-broadcast");

            // IP values are passed as typed after trimming. Port lists may hold a space after a
            // comma, so they are wrapped in quotes like the output path below and reach the core as
            // one argument each.
            if (!string.IsNullOrWhiteSpace(TxtSourceIp.Text)) argsList.Add("--source-ip " + TxtSourceIp.Text.Trim());
            if (!string.IsNullOrWhiteSpace(TxtDestinationIp.Text)) argsList.Add("--destination-ip " + TxtDestinationIp.Text.Trim());

            if (ComboProtocol.SelectedItem is ComboBoxItem protoItem)
            {
                // The tag is one of allip, tcpudp, tcp or udp, set in RefreshComboBoxTranslations.
                argsList.Add($"--protocol {protoItem.Tag}");
            }

            if (!string.IsNullOrEmpty(TxtAnyPort.Text)) argsList.Add("--ports \"" + TxtAnyPort.Text.Trim() + "\"");
            if (!string.IsNullOrEmpty(TxtSourcePort.Text)) argsList.Add("--source-port \"" + TxtSourcePort.Text.Trim() + "\"");
            if (!string.IsNullOrEmpty(TxtDestinationPort.Text)) argsList.Add("--destination-port \"" + TxtDestinationPort.Text.Trim() + "\"");

            if (ComboDuration.SelectedItem is ComboBoxItem durItem)
            {
                // Duration tags hold seconds (minutes times 60), so "5 min" sends --duration 300.
                argsList.Add($"--duration {durItem.Tag}");
            }

            // 500 MB is used when nothing applies. A visible custom box supplies its own number;
            // otherwise the selected item's tag is used, so the "1 GB" item sends 1000.
            long maxSizeMb = 500;
            if (TxtCustomMaxFile.Visibility == Visibility.Visible)
            {
                long.TryParse(TxtCustomMaxFile.Text.Trim(), out maxSizeMb);
            }
            else if (ComboMaxFile.SelectedItem is ComboBoxItem maxItem)
            {
                maxSizeMb = Convert.ToInt64(maxItem.Tag);
            }
            argsList.Add($"--max-size-mb {maxSizeMb}");

            // Build preview string before adding --output path
            string previewArgs = string.Join(" ", argsList);

            // The output path is added after the preview string is built, so filter validation
            // sees every option except the output file.
            argsList.Add("--output \"" + pcapPath + "\"");

            string fullArgs = string.Join(" ", argsList);

            UpdateStatusUI(_trans.StatusStarting, System.Windows.Media.Brushes.DarkOrange);
            AddLog("Validating capture filter...");

            // ValidateFilter receives the core path and the preview arguments and returns a
            // success flag and a message. Awaiting it keeps the window responsive, so the form is
            // turned off first and Start cannot be clicked again meanwhile; on failure the status
            // and the form revert and no capture starts.
            ToggleControls(false);
            var validation = await CaptureMonitor.ValidateFilter(corePath, previewArgs);
            if (!validation.Item1)
            {
                MessageBox.Show((_trans.IsChinese ? "核心篩選條件驗證失敗：" : "Core filter validation failed: ") + validation.Item2, _trans.TitleWarning, MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateStatusUI(_trans.StatusWait, System.Windows.Media.Brushes.SlateGray);
                ToggleControls(true);
                return;
            }

            AddLog("Filter validated. Starting capture process...");
            // Baselines are reset before launch so the first Running message measures from zero
            // bytes; the Started handler resets them again when the core confirms.
            _lastCoreBytes = 0;
            _lastCoreTime = DateTime.UtcNow;
            _lastCapturedPcapFile = pcapPath;
            _trialLimitReached = false;

            try
            {
                if (ifIndex >= 0 && selectedAdapter != null)
                {
                    TxtActiveAdapters.Text = selectedAdapter.Name;
                }
                else
                {
                    TxtActiveAdapters.Text = _trans.IsChinese ? "全部網卡 (等待流量...)" : "All adapters (waiting for traffic...)";
                }

                // The form is already off since validation; this turns Stop on again in case it was
                // clicked while nothing ran yet. If launching throws, the catch turns the form back on.
                ToggleControls(false);
                _captureMonitor.Start(corePath, fullArgs);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to launch core: " + ex.Message, _trans.TitleWarning, MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateStatusUI(_trans.StatusWait, System.Windows.Media.Brushes.SlateGray);
                ToggleControls(true);
            }
        }

        /// <summary>
        /// Stop is disabled at once so repeated clicks cannot issue overlapping stops. The Stopped
        /// or Error handler later restores the controls. The trial-limit path in the Running
        /// handler also calls this method.
        /// </summary>
        private async void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            BtnStop.IsEnabled = false;
            await _captureMonitor.Stop();
        }

        /// <summary>
        /// Turns the whole form on or off. When on, the IP boxes and destination-local checkbox
        /// still follow the local-only and destination-local rules, and the custom size box also
        /// needs a license. Stop is always the opposite of the form.
        /// </summary>
        private void ToggleControls(bool enabled)
        {
            bool licensed = _licenseManager.IsLicensed;
            ComboAdapter.IsEnabled = enabled;
            ChkLocalOnly.IsEnabled = enabled;
            ChkExcludeBroadcast.IsEnabled = enabled;
            TxtSourceIp.IsEnabled = enabled && (ChkLocalOnly.IsChecked != true);
            TxtDestinationIp.IsEnabled = enabled && (ChkLocalOnly.IsChecked != true) && (ChkDstLocal.IsChecked != true);
            ChkDstLocal.IsEnabled = enabled && (ChkLocalOnly.IsChecked != true);
            TxtAnyPort.IsEnabled = enabled;
            ComboProtocol.IsEnabled = enabled;
            TxtSourcePort.IsEnabled = enabled;
            TxtDestinationPort.IsEnabled = enabled;
            ComboDuration.IsEnabled = enabled;
            ComboMaxFile.IsEnabled = enabled;
            TxtCustomMaxFile.IsEnabled = enabled && licensed;
            TxtOutputFolder.IsEnabled = enabled;
            BtnBrowse.IsEnabled = enabled;
            BtnDelete.IsEnabled = enabled;

            // ValidateInput also sets BtnStart, but this assignment runs after it and decides the
            // final state.
            BtnStart.IsEnabled = enabled && ValidateInput();
            BtnStop.IsEnabled = !enabled;
        }

        /// <summary>
        /// Resets every rate baseline (core total, per interface and per operating-system counter)
        /// so the first Running message starts fresh; msg.file is the path the core reports
        /// writing.
        /// </summary>
        private void CaptureMonitor_Started(CoreStatusMessage msg)
        {
            base.Dispatcher.Invoke(() =>
            {
                UpdateStatusUI(_trans.StatusCapturing, TealBrush);
                AddLog("Capture started. Writing to: " + msg.file);
                TxtStopReason.Text = "N/A";
                TxtElapsedTime.Text = "0s";
                TxtCapturedSpeed.Text = "0 bps";
                TxtPackets.Text = "0 / 0 KB";

                _lastCoreBytes = 0;
                _lastCoreTime = DateTime.UtcNow;
                _lastIfaceBytes.Clear();
                _lastIfaceTime = DateTime.UtcNow;
                _lastOverallBytes.Clear();
                _lastOverallTime.Clear();
            });
        }

        /// <summary>
        /// Each status message updates elapsed time, packets and size, and the adapter breakdown,
        /// then enforces trial limits and finally computes the captured rate. Example: 125,000 more
        /// bytes over 1.0 s gives 1,000,000 bps, shown as "1.00 Mbps".
        /// </summary>
        private void CaptureMonitor_Running(CoreStatusMessage msg)
        {
            base.Dispatcher.Invoke(() =>
            {
                TxtElapsedTime.Text = $"{msg.elapsed}s";
                TxtPackets.Text = $"{msg.packets} / {FormatSize(msg.fileSize)}";

                UpdateActiveAdaptersUI(msg.ifaces);

                if (!_licenseManager.IsLicensed)
                {
                    // Any one trial limit stops the capture: 300 seconds elapsed, 50,000 packets,
                    // or a file of 10 × 1024 × 1024 = 10,485,760 bytes. Returning skips the rate
                    // update for this last message.
                    if (msg.elapsed >= 300 || msg.packets >= 50_000 || msg.fileSize >= (long)10 * 1024 * 1024)
                    {
                        // Mark trial limit reached, pass RoutedEventArgs although we don't need actual routed info
                        _trialLimitReached = true;
                        BtnStop_Click(this, new System.Windows.RoutedEventArgs());
                        return;
                    }
                }
                
                DateTime now = DateTime.UtcNow;
                double coreElapsed = (now - _lastCoreTime).TotalSeconds;
                // A zero interval is skipped to avoid dividing by zero, and a drop in the byte
                // count keeps the previous rate text. The baseline below is updated in every case.
                if (coreElapsed > 0)
                {
                    double bytesDiff = msg.bytes - _lastCoreBytes;
                    if (bytesDiff >= 0)
                    {
                        double capturedBps = (bytesDiff * 8) / coreElapsed;
                        TxtCapturedSpeed.Text = FormatSpeed(capturedBps);
                    }
                }
                _lastCoreBytes = msg.bytes;
                _lastCoreTime = now;
            });
        }

        /// <summary>
        /// Shows the trial message as the reason when the trial limit caused the stop. It writes
        /// the final packet count and size, zeroes the captured rate, updates the adapter list once
        /// more and turns the form back on.
        /// </summary>
        private void CaptureMonitor_Stopped(CoreStatusMessage msg)
        {
            base.Dispatcher.Invoke(() =>
            {
                UpdateStatusUI(_trans.StatusStopped, System.Windows.Media.Brushes.SlateGray);
                string reason = msg.reason;
                if (_trialLimitReached)
                {
                    reason = _trans.MsgTrialLimitReached;
                }

                AddLog($"Capture stopped. Reason: {reason}. Packets: {msg.packets}, Size: {FormatSize(msg.fileSize)}");
                TxtStopReason.Text = reason;
                TxtPackets.Text = $"{msg.packets} / {FormatSize(msg.fileSize)}";
                TxtCapturedSpeed.Text = "0 bps";

                UpdateActiveAdaptersUI(msg.ifaces);

                ToggleControls(true);
            });
        }

        /// <summary>
        /// Logs the core's code and message, shows them in the stop-reason line and a modal box,
        /// then turns the form back on; the modal box blocks the UI thread until dismissed.
        /// </summary>
        private void CaptureMonitor_Error(CoreStatusMessage msg)
        {
            base.Dispatcher.Invoke(() =>
            {
                UpdateStatusUI(_trans.StatusError, DangerBrush);
                AddLog("Capture core error: " + msg.code + " - " + msg.message);
                TxtStopReason.Text = "Error: " + msg.code;
                MessageBox.Show($"{_trans.StatusError}: {msg.message} (Code: {msg.code})", _trans.TitleWarning, MessageBoxButton.OK, MessageBoxImage.Error);
                ToggleControls(true);
            });
        }

        /// <summary>
        /// Creates the folder if it is missing. When the last capture file still exists, Explorer
        /// opens with /select so that file is highlighted; otherwise the folder itself opens.
        /// Failures only go to the log.
        /// </summary>
        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            string folder = TxtOutputFolder.Text.Trim();
            if (string.IsNullOrEmpty(folder)) return;

            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                if (!string.IsNullOrEmpty(_lastCapturedPcapFile) && File.Exists(_lastCapturedPcapFile))
                {
                    string args = "/select,\"" + _lastCapturedPcapFile + "\"";
                    Process.Start("explorer.exe", args);
                }
                else
                {
                    Process.Start("explorer.exe", "\"" + folder + "\"");
                }
            }
            catch (Exception ex)
            {
                AddLog("Failed to open folder: " + ex.Message);
            }
        }

        /// <summary>
        /// The menu is rebuilt on every click, so the delete-last item is enabled only if the file
        /// exists at that moment. It is assigned to the button and opened in code, so a left click
        /// shows it.
        /// </summary>
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            var lastItem = new MenuItem { Header = _trans.IsChinese ? "刪除剛剛儲存的 pcap" : "Delete last saved PCAP" };
            lastItem.Click += DeleteLastItem_Click;
            lastItem.IsEnabled = !string.IsNullOrEmpty(_lastCapturedPcapFile) && File.Exists(_lastCapturedPcapFile);

            var allItem = new MenuItem { Header = _trans.IsChinese ? "刪除目前資料夾全部 pcap" : "Delete all PCAPs in folder" };
            allItem.Click += DeleteAllItem_Click;

            menu.Items.Add(lastItem);
            menu.Items.Add(allItem);

            BtnDelete.ContextMenu = menu;
            BtnDelete.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Deletes only after a Yes; clearing the path afterwards stops open-folder and delete-last
        /// from pointing at the deleted file.
        /// </summary>
        private void DeleteLastItem_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_lastCapturedPcapFile) || !File.Exists(_lastCapturedPcapFile)) return;

            if (MessageBox.Show(_trans.MsgDeleteLastConfirm, _trans.TitleConfirm, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    File.Delete(_lastCapturedPcapFile);
                    AddLog("Deleted file: " + _lastCapturedPcapFile);
                    _lastCapturedPcapFile = null;
                    MessageBox.Show(_trans.MsgDeleteSuccess, _trans.TitleConfirm, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(_trans.MsgDeleteFail + "\n" + ex.Message, _trans.TitleWarning, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Deletes .pcap files directly inside the output folder; Directory.GetFiles without a
        /// search option does not enter subfolders. A failure on one file does not stop the rest,
        /// and all failed names are reported in one message.
        /// </summary>
        private void DeleteAllItem_Click(object sender, RoutedEventArgs e)
        {
            string folder = TxtOutputFolder.Text.Trim();
            if (!Directory.Exists(folder)) return;

            if (MessageBox.Show(_trans.MsgDeleteAllConfirm, _trans.TitleConfirm, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                string[] files = Directory.GetFiles(folder, "*.pcap");
                List<string> failedFiles = new List<string>();

                foreach (var file in files)
                {
                    try
                    {
                        File.Delete(file);
                        AddLog("Deleted file: " + file);
                        // Exact string comparison; a match clears the stored path just as
                        // delete-last does.
                        if (file == _lastCapturedPcapFile)
                        {
                            _lastCapturedPcapFile = null;
                        }
                    }
                    catch
                    {
                        failedFiles.Add(Path.GetFileName(file));
                    }
                }

                if (failedFiles.Count > 0)
                {
                    string failedList = string.Join(", ", failedFiles);
                    MessageBox.Show(_trans.MsgDeleteFail + " " + failedList, _trans.TitleWarning, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show(_trans.MsgDeleteSuccess, _trans.TitleConfirm, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Looks up the display name of an interface index among the combo items, falling back to
        /// text such as "ifIndex 7" when it is not listed.
        /// </summary>
        private string GetAdapterNameByIfIndex(int ifIndex)
        {
            foreach (var item in ComboAdapter.Items)
            {
                if (item is AdapterInfo info && info.IfIndex == ifIndex)
                {
                    return info.Name;
                }
            }
            return $"ifIndex {ifIndex}";
        }

        /// <summary>
        /// ifaces maps interface indexes, as text, to cumulative captured bytes. With a concrete
        /// adapter only that entry is shown, and with all adapters every entry gets a line.
        /// Captured rates divide each byte increase by the time since the previous call, so an
        /// interface's first sample shows 0.
        /// </summary>
        private void UpdateActiveAdaptersUI(Dictionary<string, long> ifaces)
        {
            var selected = ComboAdapter.SelectedItem as AdapterInfo;
            if (selected == null) return;

            DateTime now = DateTime.UtcNow;
            double diffSec = (now - _lastIfaceTime).TotalSeconds;

            if (selected.IfIndex >= 0)
            {
                // Captured speed from core
                double capturedBps = 0;
                // Keys are decimal text, so index 12 is looked up as "12".
                if (ifaces != null && ifaces.TryGetValue(selected.IfIndex.ToString(), out long bytes))
                {
                    if (_lastIfaceBytes.TryGetValue(selected.IfIndex, out long lastBytes) && diffSec > 0)
                    {
                        long delta = bytes - lastBytes;
                        if (delta >= 0)
                        {
                            capturedBps = (delta * 8) / diffSec;
                        }
                    }
                    _lastIfaceBytes[selected.IfIndex] = bytes;
                }

                // Overall traffic from OS
                double overallBps = 0;
                // The overall rate counts all traffic the operating system saw on the interface in
                // both directions, whatever the filter: 2,500,000 more bytes over 2 s gives
                // 10,000,000 bps, "10.00 Mbps". Any exception while reading leaves it at 0.
                try
                {
                    var stats = selected.NetworkInterface.GetIPv4Statistics();
                    long currentOverallBytes = stats.BytesReceived + stats.BytesSent;
                    string key = selected.NetworkInterface.Id;
                    if (_lastOverallBytes.TryGetValue(key, out long prevOverallBytes) &&
                        _lastOverallTime.TryGetValue(key, out DateTime prevOverallTime))
                    {
                        double diffOverallSecs = (now - prevOverallTime).TotalSeconds;
                        if (diffOverallSecs > 0)
                        {
                            long deltaOverall = currentOverallBytes - prevOverallBytes;
                            if (deltaOverall >= 0)
                            {
                                overallBps = (deltaOverall * 8) / diffOverallSecs;
                            }
                        }
                    }
                    _lastOverallBytes[key] = currentOverallBytes;
                    _lastOverallTime[key] = now;
                }
                catch { }

                string capturedStr = FormatSpeed(capturedBps);
                string overallStr = FormatSpeed(overallBps);
                TxtActiveAdapters.Text = _trans.IsChinese
                    ? $"{selected.Name} (錄製: {capturedStr} / 總: {overallStr})"
                    : $"{selected.Name} (Captured: {capturedStr} / Overall: {overallStr})";
            }
            else if (ifaces == null || ifaces.Count == 0)
            {
                // The all-adapters mode shows the waiting text until the core reports at least one
                // interface.
                TxtActiveAdapters.Text = _trans.IsChinese ? "全部網卡 (等待流量...)" : "All adapters (waiting for traffic...)";
            }
            else
            {
                // One bullet per reported interface; keys that do not parse as an int are skipped.
                var adaptersList = new List<string>();
                foreach (var kvp in ifaces)
                {
                    if (int.TryParse(kvp.Key, out int idx))
                    {
                        long bytes = kvp.Value;
                        // Captured speed
                        double capturedBps = 0;
                        if (_lastIfaceBytes.TryGetValue(idx, out long lastBytes) && diffSec > 0)
                        {
                            long delta = bytes - lastBytes;
                            if (delta >= 0)
                            {
                                capturedBps = (delta * 8) / diffSec;
                            }
                        }
                        _lastIfaceBytes[idx] = bytes;

                        string name = GetAdapterNameByIfIndex(idx);

                        // Overall speed
                        double overallBps = 0;
                        // The adapter entry is searched again to reach its NetworkInterface;
                        // interfaces not in the list keep an overall rate of 0.
                        AdapterInfo? adapterInfo = null;
                        foreach (var item in ComboAdapter.Items)
                        {
                            if (item is AdapterInfo info && info.IfIndex == idx)
                            {
                                adapterInfo = info;
                                break;
                            }
                        }

                        if (adapterInfo != null)
                        {
                            try
                            {
                                var stats = adapterInfo.NetworkInterface.GetIPv4Statistics();
                                long currentOverallBytes = stats.BytesReceived + stats.BytesSent;
                                string key = adapterInfo.NetworkInterface.Id;
                                if (_lastOverallBytes.TryGetValue(key, out long prevOverallBytes) &&
                                    _lastOverallTime.TryGetValue(key, out DateTime prevOverallTime))
                                {
                                    double diffOverallSecs = (now - prevOverallTime).TotalSeconds;
                                    if (diffOverallSecs > 0)
                                    {
                                        long deltaOverall = currentOverallBytes - prevOverallBytes;
                                        if (deltaOverall >= 0)
                                        {
                                            overallBps = (deltaOverall * 8) / diffOverallSecs;
                                        }
                                    }
                                }
                                _lastOverallBytes[key] = currentOverallBytes;
                                _lastOverallTime[key] = now;
                            }
                            catch { }
                        }

                        string capturedStr = FormatSpeed(capturedBps);
                        string overallStr = FormatSpeed(overallBps);
                        adaptersList.Add(_trans.IsChinese
                            ? $"• {name} (錄製: {capturedStr} / 總: {overallStr})"
                            : $"• {name} (Cap: {capturedStr} / Total: {overallStr})");
                    }
                }

                string prefix = _trans.IsChinese ? "已偵測流量網卡與速度：\n" : "Detected traffic adapters and speed:\n";
                TxtActiveAdapters.Text = prefix + string.Join("\n", adaptersList);
            }
            // A single timestamp covers every interface and is updated once per call; when no
            // adapter is selected the method returns before this, so the next interval spans both
            // calls.
            _lastIfaceTime = now;
        }

        /// <summary>
        /// This method is async void, so the close only waits until the first await. e.Cancel must
        /// therefore be set before that await; after the core has stopped, CleanupDriver runs and
        /// Shutdown ends the application instead of the cancelled close.
        /// </summary>
        protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (_captureMonitor.IsRunning)
            {
                e.Cancel = true;
                _statsTimer.Stop();
                UpdateStatusUI(_trans.IsChinese ? "正在停止..." : "Stopping...", DangerBrush);
                AddLog("Application closing. Terminating active capture...");
                await _captureMonitor.Stop();
                CaptureMonitor.CleanupDriver(App.CorePath);
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                _statsTimer?.Stop();
                base.OnClosing(e);
            }
        }

        /// <summary>
        /// Sets the title and header with a trial suffix in the current language. Unlicensed use
        /// leaves only the 300-second duration and the 10 MB size enabled and selected, which also
        /// disables the custom item (tag 0), and hides and empties the custom box. A license
        /// enables every item and keeps the current choices.
        /// </summary>
        private void ApplyLicenseRestrictions()
        {
            bool licensed = _licenseManager.IsLicensed;

            string trialSuffix = "";
            if (!licensed)
            {
                trialSuffix = _trans.CurrentLanguage == NexusPacketSniffer.Language.TraditionalChinese
                    ? " (試用版)"
                    : (_trans.CurrentLanguage == NexusPacketSniffer.Language.SimplifiedChinese 
                        ? " (试用版)" 
                        : " (Trial)");
            }
            this.Title = "Nexus Packet Sniffer" + trialSuffix;

            // Update header
            if (TxtMainHeader != null)
            {
                TxtMainHeader.Text = "Nexus Packet Sniffer" + trialSuffix;
            }

            // Restrict duration
            if (ComboDuration != null)
            {
                foreach (var item in ComboDuration.Items)
                {
                    // Despite the variable name, duration tags are seconds, so 300 is the "5 min"
                    // item.
                    if (item is ComboBoxItem cbi && cbi.Tag is int durMins)
                    {
                        if (licensed)
                        {
                            cbi.IsEnabled = true;
                        }
                        else
                        {
                            // Trial user is limited to 5 minutes
                            cbi.IsEnabled = (durMins == 300);
                        }
                    }
                }

                if (!licensed)
                {
                    // Index 2 of the durations 1, 3, 5, 10, 15, 20 and 30 minutes is 5 minutes.
                    ComboDuration.SelectedIndex = 2; // "5 min"
                }
            }

            // Restrict max file
            if (ComboMaxFile != null)
            {
                foreach (var item in ComboMaxFile.Items)
                {
                    if (item is ComboBoxItem cbi && cbi.Tag is int maxMb)
                    {
                        if (licensed)
                        {
                            cbi.IsEnabled = true;
                        }
                        else
                        {
                            // Trial user is limited to 10 MB
                            cbi.IsEnabled = (maxMb == 10);
                        }
                    }
                }

                if (!licensed)
                {
                    // Index 0 is the 10 MB item; selecting it raises
                    // ComboMaxFile_SelectionChanged, which also hides the custom box.
                    ComboMaxFile.SelectedIndex = 0; // "10 MB"
                }

                ComboMaxFile.IsEnabled = true;
            }

            // Custom MB restriction
            if (TxtCustomMaxFile != null)
            {
                if (!licensed)
                {
                    TxtCustomMaxFile.Visibility = Visibility.Collapsed;
                    TxtCustomMaxFile.Text = "";
                }
                TxtCustomMaxFile.IsEnabled = licensed;
            }

            UpdateLicenseMenuStatus();
        }

        /// <summary>
        /// A licensed menu line shows the name and email held by LicenseManager; otherwise it shows
        /// trial mode.
        /// </summary>
        private void UpdateLicenseMenuStatus()
        {
            if (MenuLicStatus == null) return;

            if (_licenseManager.IsLicensed)
            {
                string name = _licenseManager.LicenseName;
                string email = _licenseManager.LicenseEmail;
                MenuLicStatus.Header = _trans.IsChinese
                    ? $"授權狀態：已授權給 {name} ({email})"
                    : $"License Status: Licensed to {name} ({email})";
            }
            else
            {
                MenuLicStatus.Header = _trans.IsChinese
                    ? "授權狀態：未授權 (試用模式)"
                    : "License Status: Unlicensed (Trial Mode)";
            }
        }

        /// <summary>
        /// The order matters: labels are rewritten first, then the combo boxes are rebuilt with
        /// every item enabled, the adapters are reloaded, and only then are the license limits
        /// applied again to the new items. Validation runs last on the final state.
        /// </summary>
        private void SwitchLanguage(Language lang)
        {
            _trans.CurrentLanguage = lang;
            InitializeLanguageText();
            RefreshComboBoxTranslations();
            LoadAdapters();
            ApplyLicenseRestrictions();
            ValidateInput();
        }

        /// <summary>
        /// Rebuilds the protocol, duration and size lists in the current language and restores each
        /// choice by its tag. object.Equals compares boxed ints and strings by value, so a saved
        /// 300 matches a new 300. Clearing a list raises SelectionChanged with nothing selected.
        /// </summary>
        private void RefreshComboBoxTranslations()
        {
            if (ComboProtocol == null || ComboDuration == null || ComboMaxFile == null) return;

            object currentProtoTag = (ComboProtocol.SelectedItem as ComboBoxItem)?.Tag;
            object currentDurTag = (ComboDuration.SelectedItem as ComboBoxItem)?.Tag;
            object currentMaxTag = (ComboMaxFile.SelectedItem as ComboBoxItem)?.Tag;

            ComboProtocol.Items.Clear();
            ComboProtocol.Items.Add(new ComboBoxItem { Content = _trans.IsChinese ? "全部 IP" : "All IP", Tag = "allip" });
            ComboProtocol.Items.Add(new ComboBoxItem { Content = "TCP + UDP", Tag = "tcpudp" });
            ComboProtocol.Items.Add(new ComboBoxItem { Content = _trans.IsChinese ? "僅 TCP" : "TCP only", Tag = "tcp" });
            ComboProtocol.Items.Add(new ComboBoxItem { Content = _trans.IsChinese ? "僅 UDP" : "UDP only", Tag = "udp" });

            int protoIdx = 0;
            for (int i = 0; i < ComboProtocol.Items.Count; i++)
            {
                if (object.Equals((ComboProtocol.Items[i] as ComboBoxItem)?.Tag, currentProtoTag))
                {
                    protoIdx = i;
                    break;
                }
            }
            ComboProtocol.SelectedIndex = protoIdx;

            ComboDuration.Items.Clear();
            // Tags hold seconds, so each minute value is stored times 60.
            int[] durs = new int[] { 1, 3, 5, 10, 15, 20, 30 };
            foreach (var d in durs)
            {
                string label = _trans.IsChinese ? $"{d} 分鐘" : $"{d} min";
                ComboDuration.Items.Add(new ComboBoxItem { Content = label, Tag = d * 60 });
            }

            int durIdx = 2; // default 5 min
            for (int i = 0; i < ComboDuration.Items.Count; i++)
            {
                if (object.Equals((ComboDuration.Items[i] as ComboBoxItem)?.Tag, currentDurTag))
                {
                    durIdx = i;
                    break;
                }
            }
            ComboDuration.SelectedIndex = durIdx;

            ComboMaxFile.Items.Clear();
            int[] maxs = new int[] { 10, 50, 100, 250, 500, 1000, 2000 };
            foreach (var m in maxs)
            {
                // Values of 1000 and above are labelled in GB with up to one decimal: 1000 gives
                // "1 GB", 2000 gives "2 GB", and 250 gives "250 MB".
                string label = m >= 1000 ? $"{m / 1000.0:0.#} GB" : $"{m} MB";
                ComboMaxFile.Items.Add(new ComboBoxItem { Content = label, Tag = m });
            }
            ComboMaxFile.Items.Add(new ComboBoxItem { Content = _trans.IsChinese ? "自訂 MB" : "Custom MB", Tag = 0 });

            int maxIdx = 4; // default 500 MB
            // Without a license the earlier size choice is not restored and the 10 MB item is
            // forced.
            if (!_licenseManager.IsLicensed)
            {
                maxIdx = 0;
            }
            else
            {
                for (int i = 0; i < ComboMaxFile.Items.Count; i++)
                {
                    if (object.Equals((ComboMaxFile.Items[i] as ComboBoxItem)?.Tag, currentMaxTag))
                    {
                        maxIdx = i;
                        break;
                    }
                }
            }
            ComboMaxFile.SelectedIndex = maxIdx;
        }

        /// <summary>
        /// UseShellExecute must be true for a URL to open in the default browser under .NET;
        /// failures are only logged.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AddLog("Failed to open URL: " + ex.Message);
            }
        }

        private void MenuLangZhT_Click(object sender, RoutedEventArgs e)
        {
            SwitchLanguage(NexusPacketSniffer.Language.TraditionalChinese);
        }

        private void MenuLangZhS_Click(object sender, RoutedEventArgs e)
        {
            SwitchLanguage(NexusPacketSniffer.Language.SimplifiedChinese);
        }

        private void MenuLangEn_Click(object sender, RoutedEventArgs e)
        {
            SwitchLanguage(NexusPacketSniffer.Language.English);
        }

        /// <summary>
        /// Opens the license dialog as a modal window; if it reports success, the limits are
        /// applied again. With no capture running the form is re-enabled so the custom size box
        /// follows the new license state; during a capture the form stays off and Stop on, and the
        /// Stopped or Error handler's ToggleControls(true) enables the box when the capture ends.
        /// </summary>
        private void MenuLicInput_Click(object sender, RoutedEventArgs e)
        {
            var lw = new LicenseWindow(_licenseManager)
            {
                Owner = this
            };
            if (lw.ShowDialog() == true)
            {
                ApplyLicenseRestrictions();
                ToggleControls(!_captureMonitor.IsRunning);
            }
        }

        private void MenuBuyLic_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://www.vendor.example");
        }

        private void MenuContactSupport_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://support.vendor.example");
        }

        private void MenuAbout_Click(object sender, RoutedEventArgs e)
        {
            // English gets "About"; both Chinese variants share the traditional title.
            string title = _trans.CurrentLanguage == NexusPacketSniffer.Language.English ? "About" : "關於";
            System.Windows.MessageBox.Show(_trans.MsgAbout, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
        }
    }
}
