/*
 * Drives a borderless, always-scriptable teleprompter window. Settings are loaded from disk and
 * applied to the controls, and they are written back by SaveWindowState when the window is
 * resized, a script is applied, settings open, or the window closes. A DispatcherTimer advances
 * the scroll offset while playing, and StopScrolling is the single place that halts it and resets
 * the play glyph. License edition gates script length, mirror mode and capture exclusion, and
 * RefreshLicenseState re-applies all three whenever the license may have changed.
 * Recording-detection events, a global Alt+H hotkey, the tray icon and the keyboard all funnel
 * into HideWindow and ShowWindow.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using TeleprompterApp.Services;
using TeleprompterApp.Models;

namespace TeleprompterApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Native call that sets a window's display affinity, which controls whether screen capture
        /// sees its contents; it returns false on failure, with the error available through
        /// SetLastError.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowDisplayAffinity", SetLastError = true)]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);
        private const uint WDA_NONE = 0x00000000;
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

        // Scroll state.
        private readonly DispatcherTimer _scrollTimer;
        /// <summary>
        /// Gate checked at the start of every timer tick; StopScrolling and PlayPauseButton_Click
        /// are the only places that change it.
        /// </summary>
        private bool _isPlaying = false;
        /// <summary>
        /// Multiplies the per-tick step, so -1 makes the offset shrink and the text move back down.
        /// </summary>
        private int _scrollDirection = 1; // +1 = forward (content moves up), -1 = back
        /// <summary>
        /// Offset units added per timer tick, not per second; the slider, the Up/Down keys and the
        /// settings file all write it.
        /// </summary>
        private double _scrollSpeed = 2.0;
        private bool _isMirrored = false;

        // Window resizing
        private bool _isResizing = false;
        /// <summary>
        /// Which edge the current drag is resizing; it is reset to None in EndResize.
        /// </summary>
        private ResizeEdge _resizeEdge = ResizeEdge.None;
        /// <summary>
        /// Mouse position relative to the window when the drag began. Only the right and bottom
        /// edges move, so the window origin stays put and this stays a valid reference point.
        /// </summary>
        private Point _resizeOrigin;
        private double _resizeStartW;
        private double _resizeStartH;

        // Recording detection services
        private readonly RecordingDetectionService _recordingDetectionService;
        /// <summary>
        /// Not readonly and may stay null if the HotkeyManager constructor throws; OnClosed checks
        /// for null before disposing it.
        /// </summary>
        private HotkeyManager _hotkeyManager;
        /// <summary>
        /// Replaced wholesale by ReloadSettings, so no other object should hold on to a particular
        /// instance.
        /// </summary>
        private AppSettings _settings;
        private readonly SystemTrayManager _systemTrayManager;
        /// <summary>
        /// Guards SettingsButton_Click against reentry while the modal settings dialog is up.
        /// </summary>
        private bool _settingsWindowOpen = false;

        // Script length limits per edition.
        private const int TrialScriptLimit = 2000;
        /// <summary>
        /// Cap for any edition that is neither Pro nor Trial, because ScriptCharLimit falls through
        /// to this value.
        /// </summary>
        private const int ExpiredScriptLimit = 400;

        public MainWindow()
        {
            // Must run first because ApplySettings touches named XAML elements.
            InitializeComponent();

            _settings = AppSettings.Load();
            // Runs before the slider handlers are attached, so setting the slider values here does
            // not write back into _settings.
            ApplySettings();

            SpeedSlider.ValueChanged += SpeedSlider_ValueChanged;
            OpacitySlider.ValueChanged += OpacitySlider_ValueChanged;

            // The detection service is owned by App; this window only subscribes to it and
            // unsubscribes in OnClosed.
            _recordingDetectionService = App.RecordingDetectionService;
            if (_recordingDetectionService != null)
            {
                _recordingDetectionService.RecordingStatusChanged += OnRecordingStatusChanged;

                if (_settings.AutoHideWhenRecording && _recordingDetectionService.IsCurrentlyRecording)
                {
                    // Deferred to Loaded because the tray manager and timer used by HideWindow are
                    // created later in this constructor.
                    Loaded += (_, _) => HideWindow();
                }
            }

            // A failing hotkey registration should not abort startup.
            try
            {
                _hotkeyManager = new HotkeyManager();
                _hotkeyManager.HotkeyPressed += OnHotkeyPressed;
                // Registers Alt+H; OnHotkeyPressed matches presses by the name string given here.
                _hotkeyManager.RegisterHotkey(
                    System.Windows.Input.ModifierKeys.Alt,
                    System.Windows.Input.Key.H,
                    "ToggleTeleprompter"
                );
            }
            catch (Exception)
            {
                // Keep startup resilient; manual UI controls and tray actions
                // remain available as a fallback.
            }

            // Created before any Loaded handler can call HideWindow or ShowWindow, both of which
            // update the tray icon.
            _systemTrayManager = new SystemTrayManager(this);

            // 16 ms is roughly 60 ticks a second, so a speed of 2.0 moves about 120 units a
            // second, depending on how promptly the dispatcher fires.
            _scrollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _scrollTimer.Tick += OnScrollTimerTick;

            // Once loaded, refresh the license state and open the upgrade
            // window when the trial has expired.
            Loaded += (_, _) =>
            {
                RefreshLicenseState();
                // Read after RefreshLicenseState so the expired check uses the state that was just
                // refreshed.
                if (App.LicenseManager.IsExpired)
                {
                    ShowLicenseWindow();
                }
            };
        }

        /// <summary>Current script-length cap for this edition.</summary>
        private int ScriptCharLimit
        {
            // Pro maps to int.MaxValue, which EnforceScriptLimit treats as "no limit"; Trial gives
            // 2000; every other edition gives 400.
            get => App.LicenseManager.Edition switch
            {
                LicenseEdition.Pro => int.MaxValue,
                LicenseEdition.Trial => TrialScriptLimit,
                _ => ExpiredScriptLimit,
            };
        }

        private bool ProUnlocked => App.LicenseManager.IsPro;

        /// <summary>
        /// Brings every license-dependent piece of UI in line with the current edition; it is safe
        /// to call repeatedly and runs on load and after the license dialog closes.
        /// </summary>
        private void RefreshLicenseState()
        {
            LicenseManager lm = App.LicenseManager;
            switch (lm.Edition)
            {
                case LicenseEdition.Pro:
                    LicenseBadge.Visibility = Visibility.Collapsed;
                    break;
                case LicenseEdition.Trial:
                    LicenseBadge.Visibility = Visibility.Visible;
                    // A DaysLeft of 1 gets special wording; any other value is shown as a number,
                    // so 5 yields "TRIAL · 5 DAYS LEFT · UPGRADE".
                    LicenseBadgeText.Text = lm.DaysLeft == 1
                        ? "TRIAL · LAST DAY · UPGRADE"
                        : $"TRIAL · {lm.DaysLeft} DAYS LEFT · UPGRADE";
                    LicenseBadgeText.Foreground = new SolidColorBrush(
                        Color.FromRgb(0xFC, 0xD3, 0x4D));
                    break;
                case LicenseEdition.Expired:
                    LicenseBadge.Visibility = Visibility.Visible;
                    LicenseBadgeText.Text = "TRIAL EXPIRED · BUY PRO";
                    LicenseBadgeText.Foreground = new SolidColorBrush(
                        Color.FromRgb(0xFC, 0xA5, 0xA5));
                    break;
            }

            // Mirror mode is a Pro feature.
            MirrorButton.IsEnabled = ProUnlocked;
            // Dimmed as well as disabled so the locked state is visible at a glance.
            MirrorButton.Opacity = ProUnlocked ? 1.0 : 0.4;
            MirrorButton.ToolTip = ProUnlocked
                ? "Mirror mode (horizontal flip for glass prompter)"
                : "Mirror mode is a Pro feature - click the badge to upgrade";

            // A downgrade, such as the trial running out, immediately trims text that was within
            // the old limit.
            EnforceScriptLimit();
            // An expired license turns capture exclusion off even when the setting asks for it.
            ApplyCaptureExclusion();
        }

        /// <summary>Trims the live script to the current edition's limit.</summary>
        private void EnforceScriptLimit()
        {
            // Trims only the displayed text; _settings.LastText and the library keep whatever was
            // stored before.
            int limit = ScriptCharLimit;
            // Pro short-circuits here so that no length comparison is ever made against
            // int.MaxValue.
            if (limit == int.MaxValue) return;
            if (TeleprompterText.Text.Length > limit)
            {
                // Hard cut at the character count; with the Trial limit, a 2500-character script
                // keeps its first 2000 characters.
                TeleprompterText.Text = TeleprompterText.Text.Substring(0, limit);
            }
        }

        private void LicenseBadge_Click(object sender, RoutedEventArgs e)
        {
            ShowLicenseWindow();
        }

        /// <summary>
        /// Modal license dialog owned by this window; the license state is refreshed after it
        /// closes so that an upgrade takes effect at once.
        /// </summary>
        private void ShowLicenseWindow()
        {
            try
            {
                var win = new LicenseWindow(App.LicenseManager) { Owner = this };
                win.ShowDialog();
                RefreshLicenseState();
            }
            catch (Exception)
            {
                // non-critical - never block the UI on a license dialog failure
            }
        }

        /// <summary>
        /// The window handle first exists at this point, so calls to ApplyCaptureExclusion made
        /// before it return early on a zero handle.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Anti-duplication: excludes this window from screenshots,
            // screen recordings and screen shares on Windows 10 2004+ /
            // Windows 11. Only when the user enabled it in settings and the
            // license is not expired.
            ApplyCaptureExclusion();
        }

        /// <summary>
        /// Applies the user's capture-hide preference. Called on load and
        /// again when the license state changes, so once the license expires
        /// the script text resumes appearing in recordings.
        /// </summary>
        public void ApplyCaptureExclusion()
        {
            // The handle is zero until the window's HWND is created, which is why the method exits
            // quietly in that case.
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;
            // Both conditions are required: the user setting and a license that is not expired.
            bool hide = _settings.HideFromScreenCapture && !App.LicenseManager.IsExpired;
            if (hide)
            {
                // If the exclusion mode is rejected, the fallback requests affinity value 1, the
                // legacy mode described below.
                if (!SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE))
                {
                    // Older Windows: no exclusion support.
                    // WDA_MONITOR is the legacy black-out mode.
                    SetWindowDisplayAffinity(hwnd, 0x00000001 /* WDA_MONITOR */);
                }
            }
            else
            {
                // Clears any earlier affinity, so switching the setting off takes effect without a
                // restart.
                SetWindowDisplayAffinity(hwnd, WDA_NONE);
            }
        }

        /// <summary>
        /// Pushes _settings onto the window and controls; it is called from the constructor and
        /// again from ReloadSettings.
        /// </summary>
        private void ApplySettings()
        {
            // Apply window position and size (only non-negative saved positions)
            if (_settings.WindowLeft >= 0 && _settings.WindowTop >= 0)
            {
                // A saved position with either coordinate negative is ignored, and the window
                // keeps the position it already had.
                Left = _settings.WindowLeft;
                Top = _settings.WindowTop;
            }

            if (_settings.WindowWidth >= MinWidth && _settings.WindowHeight >= MinHeight)
            {
                // Width and height are applied together, and only when both meet the window
                // minimums.
                Width = _settings.WindowWidth;
                Height = _settings.WindowHeight;
            }

            // Apply background with opacity
            var c = _settings.BackgroundColor;
            // Alpha comes from BackgroundOpacity and any alpha in BackgroundColor is ignored; for
            // example, 0.75 gives (byte)191.25, which is 191.
            MainBorder.Background = new SolidColorBrush(
                Color.FromArgb((byte)(255 * _settings.BackgroundOpacity), c.R, c.G, c.B));

            var tc = _settings.TextColor;
            // Unlike the background, the text keeps the alpha stored in the setting.
            TeleprompterText.Foreground = new SolidColorBrush(Color.FromArgb(tc.A, tc.R, tc.G, tc.B));
            TeleprompterText.FontSize = _settings.FontSize;
            TeleprompterText.FontFamily = new System.Windows.Media.FontFamily(_settings.FontFamily);
            _scrollSpeed = _settings.ScrollSpeed;

            if (SpeedSlider != null)
            {
                SpeedSlider.Value = _scrollSpeed;
                // Labels are set directly because the ValueChanged handlers are not yet attached
                // on the first call.
                SpeedLabel.Text = _scrollSpeed.ToString("F1");
            }

            if (OpacitySlider != null)
            {
                OpacitySlider.Value = _settings.BackgroundOpacity;
                // Truncates rather than rounds, so 0.999 shows as 99%.
                OpacityLabel.Text = $"{(int)(_settings.BackgroundOpacity * 100)}%";
            }

            // An empty saved text leaves whatever the XAML or earlier code put in the text block.
            if (!string.IsNullOrEmpty(_settings.LastText))
            {
                TeleprompterText.Text = _settings.LastText;
            }
        }

        /// <summary>
        /// Copies the live window geometry and displayed text into _settings and writes them to
        /// disk; this is the persistence point used by resize, apply, settings and close.
        /// </summary>
        public void SaveWindowState()
        {
            _settings.WindowLeft = Left;
            _settings.WindowTop = Top;
            _settings.WindowWidth = Width;
            _settings.WindowHeight = Height;
            _settings.LastText = TeleprompterText.Text;
            _settings.Save();
        }

        /// <summary>
        /// Lets the custom title bar drag the window, except when the press lands inside a button.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Don't initiate drag if clicking on a button
            var hit = e.OriginalSource as DependencyObject;
            // Walks up the visual tree from the element that was clicked to the title bar itself;
            // any Button along the way cancels the drag so that the button's click still works.
            while (hit != null && hit != sender)
            {
                if (hit is System.Windows.Controls.Button) return;
                hit = System.Windows.Media.VisualTreeHelper.GetParent(hit);
            }

            // DragMove requires the left button to be down, so the state is checked first.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application, not just this window; OnClosed still runs and
            // saves state.
            Application.Current.Shutdown();
        }

        public void HideWindow()
        {
            // Stopped first so the script does not keep advancing while nobody can see it.
            StopScrolling();
            Visibility = Visibility.Hidden;
            // The false argument marks the window as hidden in the tray icon; ShowWindow passes
            // true.
            _systemTrayManager.UpdateTrayIcon(false);
        }

        public void ShowWindow()
        {
            Visibility = Visibility.Visible;
            _systemTrayManager.UpdateTrayIcon(true);
            // Brings the window to the foreground after it is unhidden by hotkey, tray or
            // recording end.
            Activate();
        }

        private void OnRecordingStatusChanged(object sender, bool isRecording)
        {
            // The event may be raised off the UI thread; Invoke runs the body on the dispatcher
            // and blocks the caller until it finishes.
            Dispatcher.Invoke(() =>
            {
                // Read inside the dispatched call so that a setting changed through ReloadSettings
                // is respected.
                if (!_settings.AutoHideWhenRecording) return;

                if (isRecording)
                {
                    HideWindow();
                }
                else
                {
                    ShowWindow();
                }
            });
        }

        private void OnHotkeyPressed(object sender, string hotkeyName)
        {
            // Only the name registered in the constructor is acted on; other names are ignored.
            if (hotkeyName == "ToggleTeleprompter")
            {
                if (Visibility == Visibility.Visible)
                    HideWindow();
                else
                    ShowWindow();
            }
        }

        private void QuickSwitchButton_Click(object sender, RoutedEventArgs e)
        {
            PopulateQuickList();
            // The list is rebuilt each time so that it reflects library changes made elsewhere.
            ScriptPopup.IsOpen = !ScriptPopup.IsOpen;
        }

        private void PopulateQuickList()
        {
            QuickList.Items.Clear();
            var ordered = App.Library.OrderedFlat();
            foreach (var s in ordered)
            {
                QuickList.Items.Add(s);
            }
            // Shows the empty-state hint when the library has no scripts.
            QuickEmpty.Visibility = ordered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            var cur = App.Library.Current;
            if (cur != null)
            {
                // Matched by Id; when the current script is not in the list, the selection becomes
                // null.
                QuickList.SelectedItem = ordered.FirstOrDefault(x => x.Id == cur.Id);
            }
        }

        private void QuickList_Click(object sender, MouseButtonEventArgs e)
        {
            // Maps the clicked visual element to its ListBoxItem; clicks on blank space or the
            // scrollbar give null and do nothing.
            var item = ItemsControl.ContainerFromElement(QuickList, e.OriginalSource as DependencyObject)
                       as ListBoxItem;
            var selected = (item?.DataContext) as ScriptItem;
            if (selected != null)
            {
                LoadScript(selected);
                ScriptPopup.IsOpen = false;
            }
        }

        private void PrevScript_Click(object sender, RoutedEventArgs e)
        {
            StepScript(-1);
        }

        private void NextScript_Click(object sender, RoutedEventArgs e)
        {
            StepScript(1);
        }

        private void StepScript(int direction)
        {
            // Direction -1 or +1 relative to the current script; a null result means there is no
            // neighbor, so nothing changes.
            var next = App.Library.NextFrom(App.Library.CurrentScriptId, direction);
            if (next == null) return;
            LoadScript(next);
            // Rebuilt so that the highlighted row follows the newly loaded script.
            PopulateQuickList();
        }

        private void OpenLibrary_Click(object sender, RoutedEventArgs e)
        {
            ScriptPopup.IsOpen = false;
            try
            {
                var win = new ScriptLibraryWindow { Owner = this };
                // A script is loaded only when the dialog returns true and actually names one.
                if (win.ShowDialog() == true && win.ScriptToLoad != null)
                {
                    LoadScript(win.ScriptToLoad);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the script library:\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Makes a library script the displayed one and records it as current in the library, which
        /// is saved to disk immediately.
        /// </summary>
        private void LoadScript(ScriptItem s)
        {
            // Stopped before the text swap so the timer does not scroll content that is being
            // replaced.
            StopScrolling();
            TeleprompterText.Text = s.Content;
            _settings.LastText = s.Content;
            App.Library.CurrentScriptId = s.Id;
            App.SaveLibrary();
            EnforceScriptLimit();
            // Every newly loaded script starts from the top.
            TextScrollViewer.ScrollToVerticalOffset(0);
        }

        private void ScriptToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (ScriptEditorPanel.Visibility == Visibility.Visible)
            {
                ScriptEditorPanel.Visibility = Visibility.Collapsed;
                ScriptToggleButton.Content = "✎  Edit";
            }
            else
            {
                // Load current text into editor
                ScriptTextBox.Text = TeleprompterText.Text;
                ScriptEditorPanel.Visibility = Visibility.Visible;
                ScriptToggleButton.Content = "✕  Edit";
                // Focus at top - no auto-scroll needed
                ScriptTextBox.Focus();
                ScriptTextBox.CaretIndex = 0;
            }
        }

        private void ApplyScriptButton_Click(object sender, RoutedEventArgs e)
        {
            var newText = ScriptTextBox.Text;
            int limit = ScriptCharLimit;
            // With the Trial limit of 2000, a 2500-character draft is cut to 2000 characters and
            // the user is told so.
            if (newText.Length > limit)
            {
                newText = newText.Substring(0, limit);
                var result = MessageBox.Show(
                    $"Your script was trimmed to {limit:N0} characters.\n\n" +
                    "Upgrade to Pro for unlimited script length. Open the upgrade window now?",
                    "Script length limited",
                    MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result == MessageBoxResult.Yes)
                {
                    ScriptEditorPanel.Visibility = Visibility.Collapsed;
                    ScriptToggleButton.Content = "✎  Edit";
                    // The text was already trimmed before this call, so the trimmed version is
                    // what gets applied after the dialog closes.
                    ShowLicenseWindow();
                }
            }

            TeleprompterText.Text = newText;
            _settings.LastText = newText;
            TextScrollViewer.ScrollToVerticalOffset(0);
            StopScrolling();
            ScriptEditorPanel.Visibility = Visibility.Collapsed;
            ScriptToggleButton.Content = "✎  Edit";
            // Persists the new text right away, together with the current geometry.
            SaveWindowState();
        }

        private void LoadScriptFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the WinForms dialog, and disposes it when the method exits.
            using var dialog = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Load Script File",
                Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*"
            };

            // A cancelled dialog leaves the editor unchanged.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            try
            {
                var fileInfo = new System.IO.FileInfo(dialog.FileName);
                // 10 * 1024 * 1024 is 10,485,760 bytes; larger files are refused before any
                // reading.
                if (fileInfo.Length > 10 * 1024 * 1024)
                {
                    MessageBox.Show("File too large (max 10 MB).", "File Too Large",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var content = System.IO.File.ReadAllText(dialog.FileName);
                // Fills only the editor; the teleprompter shows the file after the user applies
                // it, which is also when the length limit is applied.
                ScriptTextBox.Text = content;
                ScriptFileLabel.Text = System.IO.Path.GetFileName(dialog.FileName);
                // Recorded only in memory here; it reaches disk on the next SaveWindowState.
                _settings.LastTextFile = dialog.FileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load file:\n" + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs after the constructor has put LastText in place, so an existing last file overrides
        /// it; read errors keep the text that was already there.
        /// </summary>
        private void TeleprompterText_Loaded(object sender, RoutedEventArgs e)
        {
            // Try to restore from last used text file
            var lastFile = AppSettings.GetLastTextFile();
            if (lastFile != null && System.IO.File.Exists(lastFile))
            {
                try
                {
                    TeleprompterText.Text = System.IO.File.ReadAllText(lastFile);
                }
                catch (Exception) { }
            }
        }

        // ----- Scroll engine ---------------------------------------------

        private void OnScrollTimerTick(object sender, EventArgs e)
        {
            // The timer may still deliver a tick after a pause, so the flag is rechecked.
            if (!_isPlaying) return;

            try
            {
                var view = TextScrollViewer;
                var currentOffset = view.VerticalOffset;
                var maxOffset = view.ScrollableHeight;

                // When content fits the view there is nothing to scroll; the tick returns while
                // playback stays on.
                if (double.IsNaN(currentOffset) || maxOffset <= 0)
                {
                    return;
                }

                // For example, at offset 999 with a maximum of 1000 and speed 2, the step gives
                // 1001, which is clamped to 1000 and stops playback.
                var newOffset = currentOffset + (_scrollSpeed * _scrollDirection);

                // Stop dead at the edges (no looping/stutter).
                if (newOffset <= 0)
                {
                    newOffset = 0;
                    StopScrolling();
                }
                else if (newOffset >= maxOffset)
                {
                    newOffset = maxOffset;
                    StopScrolling();
                }

                // Applied even after clamping, so the view lands exactly on the edge.
                view.ScrollToVerticalOffset(newOffset);
            }
            catch (Exception)
            {
                // Never let a scroll tick throw - a dead timer is recoverable, a crash isn't.
                StopScrolling();
            }
        }

        /// <summary>
        /// Timer, flag and button glyph are reset together so they cannot disagree.
        /// </summary>
        private void StopScrolling()
        {
            _scrollTimer.Stop();
            _isPlaying = false;
            PlayPauseButton.Content = "▶";
        }

        private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the flag; the timer and glyph follow it.
            _isPlaying = !_isPlaying;
            if (_isPlaying)
            {
                _scrollTimer.Start();
                PlayPauseButton.Content = "⏸";
            }
            else
            {
                _scrollTimer.Stop();
                PlayPauseButton.Content = "▶";
            }
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            StopScrolling();
            TextScrollViewer.ScrollToVerticalOffset(0);
        }

        private void ReverseButton_Click(object sender, RoutedEventArgs e)
        {
            _scrollDirection = -_scrollDirection;
            // The glyph shows the direction currently in effect.
            ReverseButton.Content = _scrollDirection == -1 ? "⏭" : "⏮";
        }

        private void MirrorButton_Click(object sender, RoutedEventArgs e)
        {
            _isMirrored = !_isMirrored;
            // A horizontal flip of -1 on the text block only; as a layout transform, it makes the
            // layout measure again.
            TeleprompterText.LayoutTransform = _isMirrored
                ? new ScaleTransform(-1, 1)
                : null;
            MirrorButton.Background = _isMirrored
                ? new SolidColorBrush(Color.FromArgb(96, 255, 255, 255))
                : new SolidColorBrush(Colors.Transparent);
        }

        private void SpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Drives the scroll step directly and records it in _settings, which reaches disk on
            // the next save.
            _scrollSpeed = e.NewValue;
            SpeedLabel.Text = e.NewValue.ToString("F1");
            _settings.ScrollSpeed = e.NewValue;
        }

        private void OpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _settings.BackgroundOpacity = e.NewValue;
            OpacityLabel.Text = $"{(int)(e.NewValue * 100)}%";

            // Apply opacity immediately
            var c = _settings.BackgroundColor;
            // Same alpha computation as ApplySettings, so live changes and reloads look the same.
            MainBorder.Background = new SolidColorBrush(
                Color.FromArgb((byte)(255 * e.NewValue), c.R, c.G, c.B));
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_settingsWindowOpen) return; // Prevent multiple instances
            
            // Saved first because ReloadSettings reloads from disk afterwards; anything not saved
            // would be lost.
            SaveWindowState();
            _settingsWindowOpen = true;

            try
            {
                // The dialog receives live controls, so it can change them directly while it is
                // open.
                var settingsWindow = new SettingsWindow(_settings, MainBorder, TeleprompterText, TextScrollViewer)
                {
                    Owner = this
                };
                // The flag is cleared both here and in finally, so it resets however the dialog
                // ends.
                settingsWindow.Closed += (_, _) => _settingsWindowOpen = false;
                settingsWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // Save full exception details for debugging
                try
                {
                    var logDir = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Teleprompter");
                    System.IO.Directory.CreateDirectory(logDir);
                    var logPath = System.IO.Path.Combine(logDir, "settings-error.log");
                    // Overwrites the log each time, so only the latest failure is kept.
                    System.IO.File.WriteAllText(logPath, DateTime.Now + Environment.NewLine + ex);
                }
                catch { }

                MessageBox.Show($"Failed to open settings:\n{ex.GetType().Name}: {ex.Message}\n\n" +
                                $"Full details saved to:\n%AppData%\\Teleprompter\\settings-error.log",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _settingsWindowOpen = false;
            }

            // Runs even when the dialog failed to open, and re-syncs the UI with the settings on
            // disk.
            ReloadSettings();
        }

        /// <summary>Called after a settings dialog closes, whether it saved or not.</summary>
        public void ReloadSettings()
        {
            // Reload settings after dialog closes
            _settings = AppSettings.Load();
            // Also re-applies LastText, which matches the displayed text because SaveWindowState
            // stored it just before the dialog opened.
            ApplySettings();
            // Anti-duplication setting may have changed while the window was open.
            ApplyCaptureExclusion();
        }

        // ----- Window resizing (right/bottom/corner edges) --------------

        private void ResizeRight_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BeginResize(sender, e, ResizeEdge.Right);
        }

        private void ResizeBottom_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BeginResize(sender, e, ResizeEdge.Bottom);
        }

        private void ResizeCorner_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BeginResize(sender, e, ResizeEdge.Corner);
        }

        private void BeginResize(object sender, MouseButtonEventArgs e, ResizeEdge edge)
        {
            _isResizing = true;
            _resizeEdge = edge;
            // The mouse position is taken relative to the window, and the starting size is
            // captured so every move computes from the same baseline.
            _resizeOrigin = e.GetPosition(null);
            _resizeStartW = Width;
            _resizeStartH = Height;
            ((System.Windows.UIElement)sender).CaptureMouse();
            // Marked handled so that no parent handler also acts on the press.
            e.Handled = true;
        }

        private void Resize_MouseMove(object sender, MouseEventArgs e)
        {
            // Ignores stray moves once the drag ended or if the button came up unseen.
            if (!_isResizing || e.LeftButton != MouseButtonState.Pressed) return;
            var pos = e.GetPosition(null);
            if (_resizeEdge == ResizeEdge.Right || _resizeEdge == ResizeEdge.Corner)
                Width = Math.Max(_resizeStartW + (pos.X - _resizeOrigin.X), MinWidth);
            if (_resizeEdge == ResizeEdge.Bottom || _resizeEdge == ResizeEdge.Corner)
                Height = Math.Max(_resizeStartH + (pos.Y - _resizeOrigin.Y), MinHeight);
        }

        private void ResizeRight_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EndResize(sender);
        }

        private void ResizeBottom_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EndResize(sender);
        }

        private void ResizeCorner_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EndResize(sender);
        }

        private void Resize_MouseLeave(object sender, MouseEventArgs e)
        {
            // Ends a resize whose button release was missed; while the button is still down,
            // capture keeps the drag alive.
            if (_isResizing && Mouse.LeftButton != MouseButtonState.Pressed)
                EndResize(sender);
        }

        private void EndResize(object sender)
        {
            // Guard for repeated calls from the mouse-up and mouse-leave paths, so state is saved
            // once per drag.
            if (!_isResizing) return;
            _isResizing = false;
            _resizeEdge = ResizeEdge.None;
            ((System.Windows.UIElement)sender).ReleaseMouseCapture();
            // Persists the new size as soon as the drag ends.
            SaveWindowState();
        }

        /// <summary>
        /// Corner resizes both dimensions; Right and Bottom resize one each.
        /// </summary>
        private enum ResizeEdge
        {
            None,
            Right,
            Bottom,
            Corner
        }

        // ----- Keyboard shortcuts ----------------------------------------

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Don't intercept when the user is typing the script.
            if (ScriptTextBox.IsKeyboardFocusWithin)
            {
                // Leaves Space and the arrow keys to the text box while the user is editing.
                base.OnKeyDown(e);
                return;
            }

            switch (e.Key)
            {
                case Key.Space:
                    PlayPauseButton_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.Escape:
                    HideWindow();
                    e.Handled = true;
                    break;
                case Key.Up:
                    // Setting the slider value raises ValueChanged, which updates _scrollSpeed and
                    // the label; for example, 2.0 becomes 2.5, limited to the slider maximum.
                    SpeedSlider.Value = Math.Min(SpeedSlider.Value + 0.5, SpeedSlider.Maximum);
                    e.Handled = true;
                    break;
                case Key.Down:
                    SpeedSlider.Value = Math.Max(SpeedSlider.Value - 0.5, SpeedSlider.Minimum);
                    e.Handled = true;
                    break;
            }

            base.OnKeyDown(e);
        }

        /// <summary>
        /// Saves state, stops the timer and detaches from App-owned services so they do not keep
        /// calling into a closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                SaveWindowState();
                _scrollTimer.Stop();
                _scrollTimer.Tick -= OnScrollTimerTick;
                if (_recordingDetectionService != null)
                {
                    _recordingDetectionService.RecordingStatusChanged -= OnRecordingStatusChanged;
                }
                if (_hotkeyManager != null)
                {
                    _hotkeyManager.HotkeyPressed -= OnHotkeyPressed;
                    _hotkeyManager.Dispose();
                }
                _systemTrayManager.Dispose();
            }
            catch (Exception) { }
            // Any exception in the cleanup is swallowed so that base.OnClosed always runs.
            base.OnClosed(e);
        }
    }
}
