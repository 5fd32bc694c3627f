/*
 * Lets the user browse and edit the script library through two lists: GroupList has one row per
 * playlist in Order, then a Singles row with id "", and ScriptList has the scripts of the chosen
 * row. Choosing a group fires GroupList_SelectionChanged, which fills the playlist editors and
 * rebuilds ScriptList; choosing a script fills the script editors and MoveTarget through
 * ShowScript. Each button changes App.Library directly, calls App.SaveLibrary, then rebuilds the
 * list it touched and passes the id to reselect. MoveTarget is filled by the same AddGroup calls
 * as GroupList, so both list the same groups with the same id tags.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TeleprompterApp.Models;

namespace TeleprompterApp
{
    /// <summary>
    /// Manages the playlists and scripts of <see cref="App.Library"/>, saving each change at once.
    /// </summary>
    public partial class ScriptLibraryWindow : Window
    {
        /// <summary>The script the caller loads when the dialog returns true.</summary>
        public ScriptItem? ScriptToLoad { get; private set; }

        /// <summary>
        /// Every read goes through App.Library, so the window edits whatever library the app holds
        /// at that moment rather than a copy of its own.
        /// </summary>
        private static ScriptLibrary Library => App.Library;

        public ScriptLibraryWindow()
        {
            InitializeComponent();
            // Passing "" selects the Singles row, whose Tag is "", so the window opens on the
            // singles.
            RefreshGroups("");
        }

        /// <summary>The chosen playlist's id, "" for the singles.</summary>
        private string SelectedGroupId => (GroupList.SelectedItem as ListBoxItem)?.Tag as string ?? "";
        /// <summary>
        /// The Singles id "" finds no playlist unless one has an empty Id; the null result is what
        /// disables the playlist editors.
        /// </summary>
        private ScriptCollection? SelectedGroup => Library.Collections.FirstOrDefault(c => c.Id == SelectedGroupId);
        private ScriptItem? SelectedScript => (ScriptList.SelectedItem as ListBoxItem)?.Tag as ScriptItem;

        // ---- lists ----------------------------------------------------------

        private void RefreshGroups(string selectId)
        {
            // Both lists are cleared and refilled together so MoveTarget keeps matching GroupList
            // row for row.
            GroupList.Items.Clear();
            MoveTarget.Items.Clear();
            foreach (var c in Library.Collections.OrderBy(c => c.Order))
                AddGroup(c.Id, c.Name, c.Color);
            // Singles always comes last and has no colour dot, because its colour is null.
            AddGroup("", "Singles", null);
            // selectId must be one of the ids just added, because SelectGroup uses First and
            // throws when nothing matches.
            SelectGroup(selectId);
        }

        /// <summary>Selecting another group shows its scripts (GroupList_SelectionChanged).</summary>
        private void SelectGroup(string id) =>
            GroupList.SelectedItem = GroupList.Items.Cast<ListBoxItem>().First(i => (string)i.Tag == id);

        private void AddGroup(string id, string name, string? color)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            if (color != null)
                row.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = BrushOf(color), Margin = new Thickness(0, 0, 8, 0) });
            row.Children.Add(new TextBlock { Text = name });
            // The Tag holds the group id; SelectedGroupId, SelectGroup, ShowScript and
            // SaveScript_Click all match rows by this Tag.
            GroupList.Items.Add(new ListBoxItem { Content = row, Tag = id, Padding = new Thickness(6, 4, 6, 4) });
            MoveTarget.Items.Add(new ComboBoxItem { Content = name, Tag = id });
        }

        private void RefreshScripts(string? selectId)
        {
            ScriptList.Items.Clear();
            // Only the scripts of the group selected at this moment are listed, in the order
            // InCollection returns them.
            foreach (var s in Library.InCollection(SelectedGroupId))
            {
                var item = new ListBoxItem { Content = MakeScriptRow(s), Tag = s, Padding = new Thickness(6, 4, 6, 4) };
                ScriptList.Items.Add(item);
                // The row whose script has selectId is reselected after the rebuild; with null no
                // row is selected.
                if (s.Id == selectId) ScriptList.SelectedItem = item;
            }
            // Called directly so the editors always match the rebuilt list, also when no row ends
            // up selected.
            ShowScript();
        }

        private UIElement MakeScriptRow(ScriptItem s)
        {
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(new TextBlock { Text = s.Title, FontWeight = FontWeights.SemiBold });
            // When CollectionOf returns null the row gets no coloured playlist badge.
            var tag = Library.CollectionOf(s);
            if (tag != null)
            {
                head.Children.Add(new Border
                {
                    Background = BrushOf(tag.Color), CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(8, 0, 0, 0),
                    Child = new TextBlock { Text = tag.Name, FontSize = 11, Foreground = Brushes.White }
                });
            }
            var row = new StackPanel();
            row.Children.Add(head);
            // Preview is the content with line breaks turned into spaces, cut at 80 characters
            // with an ellipsis.
            row.Children.Add(new TextBlock { Text = s.Preview, FontSize = 11, Foreground = Brushes.Gray });
            return row;
        }

        /// <summary>A colour from a hand-edited file that does not parse shows grey.</summary>
        private static Brush BrushOf(string hex) =>
            SettingsWindow.TryParseColor(hex, out var c) ? new SolidColorBrush(c) : Brushes.Gray;

        private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var c = SelectedGroup;
            GroupName.Text = c?.Name ?? "";
            GroupColor.Text = c?.Color ?? "";
            GroupError.Text = "";
            // The singles group cannot be renamed, recoloured or deleted.
            GroupName.IsEnabled = GroupColor.IsEnabled = SaveGroupButton.IsEnabled = DeleteGroupButton.IsEnabled = c != null;
            // Switching groups starts with no script selected, which empties the script editors.
            RefreshScripts(null);
        }

        private void ScriptList_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowScript();

        private void ShowScript()
        {
            var s = SelectedScript;
            ScriptTitle.Text = s?.Title ?? "";
            ScriptContent.Text = s?.Content ?? "";
            // Picks the MoveTarget entry whose Tag equals the script's CollectionId; with no
            // script the id is null, nothing matches, and the box is cleared.
            MoveTarget.SelectedItem = MoveTarget.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == s?.CollectionId);
        }

        // ---- playlists ------------------------------------------------------

        private void NewGroup_Click(object sender, RoutedEventArgs e)
        {
            // The new playlist goes one past the highest Order, 0 when there are none; orders 0
            // and 1 give 2.
            var c = new ScriptCollection
            {
                Order = Library.Collections.Count == 0 ? 0 : Library.Collections.Max(x => x.Order) + 1
            };
            Library.Collections.Add(c);
            App.SaveLibrary();
            // Selecting the new playlist lets the user name and colour it right away.
            RefreshGroups(c.Id);
        }

        private void SaveGroup_Click(object sender, RoutedEventArgs e)
        {
            var c = SelectedGroup;
            if (c == null) return;
            // The colour is checked before anything is written, so a bad colour changes neither
            // the name nor the colour; the name itself is not checked and may be empty after Trim.
            if (!SettingsWindow.TryParseColor(GroupColor.Text, out _))
            {
                GroupError.Text = "The colour must be #RRGGBB, for example #005FB8.";
                return;
            }
            c.Name = GroupName.Text.Trim();
            c.Color = GroupColor.Text.Trim();
            App.SaveLibrary();
            // The rebuild shows the new name and colour in GroupList, MoveTarget and the script
            // badges.
            RefreshGroups(c.Id);
        }

        private void DeleteGroup_Click(object sender, RoutedEventArgs e)
        {
            var c = SelectedGroup;
            if (c == null) return;
            // The playlist's scripts are kept: they move to the end of the singles.
            foreach (var s in Library.InCollection(c.Id).ToList())
            {
                // The Order is taken before the script joins the singles, so each moved script is
                // one past the last: singles up to 4 give the moved scripts 5, 6 and 7 in turn.
                s.Order = Library.NextOrderIn("");
                s.CollectionId = "";
            }
            Library.Collections.Remove(c);
            App.SaveLibrary();
            RefreshGroups("");
        }

        // ---- scripts --------------------------------------------------------

        private void NewScript_Click(object sender, RoutedEventArgs e)
        {
            var gid = SelectedGroupId;
            // A new script joins the selected group at its end; with Singles selected gid is ""
            // and it becomes a single.
            var s = new ScriptItem { CollectionId = gid, Order = Library.NextOrderIn(gid) };
            Library.Scripts.Add(s);
            App.SaveLibrary();
            // Only the script list is rebuilt, selecting the new script so it can be edited at
            // once.
            RefreshScripts(s.Id);
        }

        private void SaveScript_Click(object sender, RoutedEventArgs e)
        {
            var s = SelectedScript;
            if (s == null) return;
            s.Title = ScriptTitle.Text;
            s.Content = ScriptContent.Text;
            // Modified is set in local time on every save, even when title and content are
            // unchanged.
            s.Modified = DateTime.Now;
            // With nothing chosen in MoveTarget the script stays in its group.
            var target = (MoveTarget.SelectedItem as ComboBoxItem)?.Tag as string ?? s.CollectionId;
            if (target != s.CollectionId)
            {
                // The Order is taken in the target before CollectionId changes, so the script
                // lands at the end there: target orders 0 and 3 give 4.
                s.Order = Library.NextOrderIn(target);
                s.CollectionId = target;
            }
            App.SaveLibrary();
            // The groups are unchanged; a moved script's new group is shown, then the script list is
            // rebuilt with the saved values.
            SelectGroup(s.CollectionId);
            // When the group did not change, SelectGroup fires no selection change, so this
            // rebuild is what shows the saved values; when it did, this rebuild restores the
            // selection the group change cleared.
            RefreshScripts(s.Id);
        }

        private void DeleteScript_Click(object sender, RoutedEventArgs e)
        {
            var s = SelectedScript;
            if (s == null) return;
            Library.Scripts.Remove(s);
            App.SaveLibrary();
            // After a delete no script is selected, so the editors are emptied.
            RefreshScripts(null);
        }

        private void Load_Click(object sender, RoutedEventArgs e)
        {
            ScriptToLoad = SelectedScript;
            // Setting DialogResult closes the dialog; with no script selected the click does
            // nothing.
            if (ScriptToLoad != null) DialogResult = true;
        }
    }
}
