/*
 * Edits the user's settings: the constructor copies AppSettings into the controls, locks the font
 * and colour controls unless the licence is Pro, and only then hooks the preview handlers. Preview
 * writes font, size, text colour and background straight onto the TextBlock and Border the caller
 * passed in. Save checks both colours, writes every value back into the same AppSettings object,
 * saves it, updates the startup entry and closes with true. TryParseColor is also used by the
 * script library window for playlist colours.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TeleprompterApp.Models;
using TeleprompterApp.Services;

namespace TeleprompterApp
{
    /// <summary>
    /// Edits the user's settings and previews them on the live teleprompter controls. Cancel leaves
    /// the preview in place; the callers re-apply the saved settings once the dialog closes.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// These are the caller's objects: Save changes _settings in place and Preview changes the
        /// two controls.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly Border _mainBorder;
        private readonly TextBlock _teleprompterText;

        public SettingsWindow(AppSettings settings, Border mainBorder, TextBlock teleprompterText, ScrollViewer textScrollViewer)
        {
            InitializeComponent();
            _settings = settings;
            _mainBorder = mainBorder;
            _teleprompterText = teleprompterText;

            FontBox.ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(n => n).ToList();
            // A saved family that is not installed matches no item, so nothing is selected and
            // both Preview and Save leave the font alone.
            FontBox.SelectedItem = settings.FontFamily;
            FontSizeSlider.Value = settings.FontSize;
            // Shown as #RRGGBB, for example R 0, G 95, B 184 gives #005FB8.
            TextColorBox.Text = ToHex(settings.TextColor);
            BackgroundColorBox.Text = ToHex(settings.BackgroundColor);
            OpacitySlider.Value = settings.BackgroundOpacity;
            SpeedSlider.Value = settings.ScrollSpeed;
            HideFromCaptureBox.IsChecked = settings.HideFromScreenCapture;
            AutoHideBox.IsChecked = settings.AutoHideWhenRecording;
            // Read from the actual startup entry, not from the saved StartWithWindows value.
            StartupBox.IsChecked = StartupHelper.IsInStartup();
            // One recorder name per line; Save splits them back on line breaks.
            RecordersBox.Text = string.Join(Environment.NewLine, settings.RecordingApplications);

            // Custom fonts, text colour and background are a Pro feature.
            bool pro = App.LicenseManager.IsPro;
            FontBox.IsEnabled = TextColorBox.IsEnabled = BackgroundColorBox.IsEnabled = pro;
            if (!pro)
            {
                FontBox.ToolTip = TextColorBox.ToolTip = BackgroundColorBox.ToolTip =
                    "Custom fonts and colours are a Pro feature - click the badge to upgrade";
            }

            // Hooked after the values are set, so the preview only follows the user's changes.
            FontBox.SelectionChanged += (_, _) => Preview();
            // Speed and the check boxes have no preview handler; they only take effect through
            // Save.
            FontSizeSlider.ValueChanged += (_, _) => Preview();
            TextColorBox.TextChanged += (_, _) => Preview();
            BackgroundColorBox.TextChanged += (_, _) => Preview();
            OpacitySlider.ValueChanged += (_, _) => Preview();
        }

        private void Preview()
        {
            // With no font selected the current font is kept.
            if (FontBox.SelectedItem is string font)
                _teleprompterText.FontFamily = new FontFamily(font);
            _teleprompterText.FontSize = FontSizeSlider.Value;
            // While a colour is half typed it does not parse, so the last good colour stays on
            // screen.
            if (TryParseColor(TextColorBox.Text, out var tc))
                _teleprompterText.Foreground = new SolidColorBrush(tc);
            if (TryParseColor(BackgroundColorBox.Text, out var bc))
                _mainBorder.Background = new SolidColorBrush(
                    Color.FromArgb((byte)(255 * OpacitySlider.Value), bc.R, bc.G, bc.B));
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Both messages are set before returning so both errors show at once.
            TextColorError.Text = TryParseColor(TextColorBox.Text, out var tc) ? "" : "Use #RRGGBB";
            BackgroundColorError.Text = TryParseColor(BackgroundColorBox.Text, out var bc) ? "" : "Use #RRGGBB";
            if (TextColorError.Text != "" || BackgroundColorError.Text != "") return;

            if (FontBox.SelectedItem is string font) _settings.FontFamily = font;
            // The cast truncates, so 36.8 is saved as 36.
            _settings.FontSize = (int)FontSizeSlider.Value;
            _settings.TextColor = new ColorModel { R = tc.R, G = tc.G, B = tc.B };
            _settings.BackgroundColor = new ColorModel { R = bc.R, G = bc.G, B = bc.B };
            _settings.BackgroundOpacity = OpacitySlider.Value;
            _settings.ScrollSpeed = SpeedSlider.Value;
            _settings.HideFromScreenCapture = HideFromCaptureBox.IsChecked == true;
            _settings.AutoHideWhenRecording = AutoHideBox.IsChecked == true;
            _settings.StartWithWindows = StartupBox.IsChecked == true;
            // TrimEntries also strips the '\r' of Windows line breaks, and RemoveEmptyEntries
            // drops blank lines.
            _settings.RecordingApplications = RecordersBox.Text
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            _settings.Save();

            // The startup entry is added or removed after the settings file is saved.
            if (_settings.StartWithWindows) StartupHelper.AddToStartup();
            else StartupHelper.RemoveFromStartup();

            DialogResult = true;
        }

        /// <summary>
        /// Two upper-case hex digits per channel; alpha is not written.
        /// </summary>
        private static string ToHex(ColorModel c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        /// <summary>Accepts #RRGGBB only.</summary>
        internal static bool TryParseColor(string text, out Color color)
        {
            color = default;
            text = text.Trim();
            // Only a hash and exactly six hex digits pass, so three-digit, eight-digit and named
            // colours are refused and the conversion below cannot fail.
            if (!Regex.IsMatch(text, "^#[0-9A-Fa-f]{6}$")) return false;
            // Six digits convert to a fully opaque colour.
            color = (Color)ColorConverter.ConvertFromString(text);
            return true;
        }
    }
}
