/*
 * Shows the license dialog. It fills the price panel from LicenseConfig, builds one ticked row per
 * Pro feature, and paints a status banner whose colours, glyph and text follow the
 * LicenseManager's edition. Buying opens the purchase URL through the shell, or shows the URL in a
 * message box if that launch throws. Activation passes the typed key to the manager. On success it
 * repaints the banner, sets WasActivated and DialogResult to true and closes; on failure the
 * returned message is shown in red and the dialog stays open.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TeleprompterApp.Models;
using TeleprompterApp.Services;

namespace TeleprompterApp
{
    public partial class LicenseWindow : Window
    {
        private readonly LicenseManager _license;

        /// <summary>True once a key has been successfully activated.</summary>
        public bool WasActivated { get; private set; }

        private static readonly string[] ProFeatures =
        {
            "Invisible to OBS, Game Bar and all screen recorders",
            "Unlimited script length",
            "Custom fonts, text colour and background",
            "Mirror mode for glass teleprompters",
            "All future updates included",
            "Priority email support",
        };

        public LicenseWindow(LicenseManager license)
        {
            InitializeComponent();
            _license = license;

            PriceNow.Text = LicenseConfig.PriceDisplay;
            PriceTagline.Text = LicenseConfig.PriceTagline;
            // An empty or null former price hides both the struck-through price and the saving
            // badge.
            if (string.IsNullOrEmpty(LicenseConfig.PriceWasDisplay))
            {
                PriceWas.Visibility = Visibility.Collapsed;
                SaveBadge.Visibility = Visibility.Collapsed;
            }
            else
            {
                PriceWas.Text = LicenseConfig.PriceWasDisplay;
                SaveText.Text = ComputeSaving(LicenseConfig.PriceWasDisplay, LicenseConfig.PriceDisplay);
                // ComputeSaving returns an empty string when it cannot work out a saving, so the
                // badge is hidden then too.
                SaveBadge.Visibility = string.IsNullOrEmpty(SaveText.Text) ? Visibility.Collapsed : Visibility.Visible;
            }

            foreach (var f in ProFeatures)
                FeatureList.Children.Add(MakeFeatureRow(f));

            UpdateStatus();
        }

        /// <summary>
        /// Only leading dollar, euro and pound signs are stripped before parsing with the current
        /// culture. Either price failing to parse, or the old price not being above the new one,
        /// gives an empty string. For example, "$49" and "$29" give (49 - 29) / 49 * 100 = 40.8,
        /// which rounds to "Save 41%".
        /// </summary>
        private static string ComputeSaving(string was, string now)
        {
            if (decimal.TryParse(was.TrimStart('$', '€', '£'), out var w) &&
                decimal.TryParse(now.TrimStart('$', '€', '£'), out var n) && w > n)
            {
                var pct = (int)Math.Round((w - n) / w * 100m);
                return $"Save {pct}%";
            }
            return "";
        }

        // ---- status / colour handling ---------------------------------------

        private const string GlyphCheck   = "\uE73E";
        private const string GlyphInfo    = "\uE946";
        private const string GlyphWarning = "\uE7BA";

        /// <summary>
        /// Pro locks the activation expander because there is nothing left to activate. Expired
        /// opens it so the key box is in view at once.
        /// </summary>
        private void UpdateStatus()
        {
            switch (_license.Edition)
            {
                case LicenseEdition.Pro:
                    PaintStatus("#DFF6DD", "#0F7B0F", GlyphCheck);
                    StatusText.Text = "You're on Pro. Licensed to " + _license.LicensedTo + ". Thank you!";
                    ActivateExpander.IsEnabled = false;
                    break;
                case LicenseEdition.Trial:
                    PaintStatus("#F0F6FC", "#005FB8", GlyphInfo);
                    // A trial with exactly one day left gets the "ends today" wording; any other
                    // count is shown as a number of days.
                    StatusText.Text = _license.DaysLeft == 1
                        ? "Your free trial ends today. Upgrade to keep the OBS-invisible teleprompter and unlock every feature."
                        : $"You have {_license.DaysLeft} days left in your free trial. Some Pro features are limited until you upgrade.";
                    break;
                case LicenseEdition.Expired:
                    PaintStatus("#FDF3F4", "#C42B1C", GlyphWarning);
                    StatusText.Text = "Your free trial has ended. The teleprompter is currently visible in screen recordings. Upgrade to Pro to make it invisible again and unlock everything.";
                    ActivateExpander.IsExpanded = true;
                    break;
            }
        }

        /// <summary>
        /// The accent colour is shared by the banner border, the side strip and the glyph, so one
        /// call keeps them matching.
        /// </summary>
        private void PaintStatus(string bg, string accent, string glyph)
        {
            StatusBar.Background = Brush(bg);
            StatusBar.BorderBrush = Brush(accent);
            StatusAccent.Background = Brush(accent);
            StatusGlyph.Foreground = Brush(accent);
            StatusGlyph.Text = glyph;
        }
        /// <summary>
        /// Colours are hex strings parsed by WPF's BrushConverter on each call.
        /// </summary>
        private static Brush Brush(string hex) =>
            (Brush)new BrushConverter().ConvertFromString(hex)!;

        /// <summary>
        /// The tick reuses the status check glyph. The font list falls back from Segoe Fluent Icons
        /// to Segoe MDL2 Assets.
        /// </summary>
        private static UIElement MakeFeatureRow(string text)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            var tick = new TextBlock
            {
                Text = GlyphCheck, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 13, Foreground = Brush("#0F7B0F"), Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var label = new TextBlock
            {
                Text = text, FontSize = 13, Foreground = Brush("#1A1A1A"), VerticalAlignment = VerticalAlignment.Center
            };
            row.Children.Add(tick); row.Children.Add(label);
            return row;
        }

        // ---- actions --------------------------------------------------------

        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo { FileName = LicenseConfig.PurchaseUrl, UseShellExecute = true }); }
            catch { MessageBox.Show("Please visit:\n" + LicenseConfig.PurchaseUrl, "Buy Pro", MessageBoxButton.OK, MessageBoxImage.Information); }
        }

        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // The manager returns whether the key was accepted, along with the message to show in
            // either case.
            var (ok, msg) = _license.Activate(KeyBox.Text);
            ActivateMsg.Text = msg;
            ActivateMsg.Foreground = Brush(ok ? "#0F7B0F" : "#C42B1C");
            if (ok)
            {
                WasActivated = true;
                // The banner is repainted to the Pro state before the confirmation box appears.
                UpdateStatus();
                MessageBox.Show(msg, "Activated", MessageBoxButton.OK, MessageBoxImage.Information);
                // Returns true to a caller that opened this window with ShowDialog.
                DialogResult = true;
                Close();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
