/*
 * Implements the quick-open pop-up: a search box, a hit counter, a toggle icon for the
 * ShowCyratiaObjects flag and a list of up to 20 matching objects. Typing or toggling clears the
 * list and raises SearchPatternChange or ShowCyratiaObjectsChanged; results come back through
 * IQuickOpen.SetResult, which builds one row per match and highlights the first. Arrow keys and
 * mouse hover move the highlight, and Return or a click raises ItemChoosen for the highlighted
 * object and closes the pop-up. Rows in matchesPanel and entries in matches share indexes, and
 * selectedIndex points into both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DalbeTra.Model;

namespace DalbeTra.Ui.Views
{
    public class QuickOpen : PopupForms, IQuickOpen
    {
        private readonly PictureBox showCyratiaObjectsIcon;
        private readonly Label searchCountLabel = new Label();

        private readonly FlowLayoutPanel matchesPanel;
        private TextBox searchTextBox;
        private bool showCyratiaObjects;
        /// <summary>
        /// Holds only the first 20 results; row indexes index into this list.
        /// </summary>
        private IList<SqlObject> matches = new List<SqlObject>();
        /// <summary>
        /// Null whenever no rows are listed, which makes navigation and opening do nothing.
        /// </summary>
        private int? selectedIndex;

        public QuickOpen()
        {
            searchCountLabel.Padding = new Padding(0, 5, 5, 0);
            searchCountLabel.Dock = DockStyle.Right;
            searchCountLabel.AutoSize = true;
            searchCountLabel.Text = string.Empty;
            searchCountLabel.ForeColor = VsThemeColors.ToolWindowText;

            SearchPanel.Controls.Add(new Label { ForeColor = VsThemeColors.ToolWindowText, Text = "Enter object name:", AutoSize = true, Top = 5, Left = 5 });
            SearchPanel.Controls.Add(searchCountLabel);

            // Also stores the inner text box in searchTextBox, which SearchText reads, so this
            // must run before SearchText is used.
            var searchBox = CreateSearchBox();
            searchBox.Top = 22;
            searchBox.Left = 5;
            SearchPanel.Controls.Add(searchBox);

            showCyratiaObjectsIcon = CreateFilterCyratiaObjectsIcon();
            UpdateImageForShowCyratiaObjectsIcon(showCyratiaObjectsIcon, showCyratiaObjects);
            SearchPanel.Controls.Add(showCyratiaObjectsIcon);

            matchesPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false
            };

            ResultPanel.Controls.Add(matchesPanel);
        }

        /// <summary>
        /// Raised with the highlighted object just before the pop-up closes.
        /// </summary>
        public event Action<SqlObject> ItemChoosen;
        public event Action SearchPatternChange;
        public event Action ShowCyratiaObjectsChanged;

        public string SearchText => searchTextBox.Text;

        /// <summary>
        /// Setting an unchanged value does nothing; a real change swaps the icon image and clears
        /// the listed results but raises no event, which only the icon click does.
        /// </summary>
        public bool ShowCyratiaObjects
        {
            get => showCyratiaObjects;
            set
            {
                if (showCyratiaObjects == value)
                    return;

                showCyratiaObjects = value;
                UpdateImageForShowCyratiaObjectsIcon(showCyratiaObjectsIcon, value);
                ClearSearchResults();
            }
        }

        /// <summary>
        /// Counts every result but lists only the first 20: 57 results give the text 57 hits and 20
        /// rows with the first highlighted, while zero results hide the result panel. Rows are
        /// appended without clearing matchesPanel, so row and list indexes line up only when the
        /// panel was emptied first, as ClearSearchResults does on every text or filter change.
        /// </summary>
        void IQuickOpen.SetResult(IEnumerable<SqlObject> result)
        {
            var matchesList = result.ToList();
            searchCountLabel.Text = matchesList.Count.ToString(CultureInfo.InvariantCulture) + " hits";

            matches = matchesList.Take(20).ToList();

            SuspendLayout();
            for (var i = 0; i < matches.Count; i++)
            {
                var control = CreateControlForMatch(matches[i], i);

                matchesPanel.Controls.Add(control);
            }

            if (matches.Count > 0)
            {
                ResultPanel.Visible = true;
                MarkAsSelected(0);
            }
            else
                ResultPanel.Visible = false;

            ResumeLayout();
        }

        private static void UpdateImageForShowCyratiaObjectsIcon(PictureBox icon, bool showCyratiaObjects)
        {
            icon.Image = showCyratiaObjects ? Properties.Resources.CyratiaEnabled : Properties.Resources.CyratiaDisabled;
        }

        /// <summary>
        /// Builds a two-column row with the type description in a 30-pixel column and the name in
        /// the rest. The labels cover most of the panel and take mouse events themselves, so hover
        /// and click handlers go on all three; index is captured so hovering highlights this row,
        /// and clicking opens whatever is highlighted, which the hover has just made this row.
        /// </summary>
        private Control CreateControlForMatch(SqlObject sqlObject, int index)
        {
            var panel = new TableLayoutPanel
            {
                RowCount = 1,
                ColumnCount = 2,
                AutoSize = true,
                RowStyles = { new RowStyle(SizeType.AutoSize) },
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 30),
                    new ColumnStyle(SizeType.Percent, 1.0f)
                }
            };

            var left = new Label
            {
                Font = new Font(DefaultFont.FontFamily, 8),
                AutoSize = true,
                Text = sqlObject.TypeDescription,
                ForeColor = VsThemeColors.ToolWindowText
            };
            panel.Controls.Add(left, 0, 0);

            var textToDisplay = sqlObject.Identifier.Name;

            var right = new Label
            {
                Font = new Font(DefaultFont.FontFamily, 8),
                AutoSize = true,
                Text = textToDisplay,
                ForeColor = VsThemeColors.ToolWindowText
            };
            panel.Controls.Add(right, 1, 0);

            right.MouseEnter += (sender, args) => MarkAsSelected(index);
            left.MouseEnter += (sender, args) => MarkAsSelected(index);
            panel.MouseEnter += (sender, args) => MarkAsSelected(index);

            right.Click += (sender, args) => OpenSelected();
            left.Click += (sender, args) => OpenSelected();
            panel.Click += (sender, args) => OpenSelected();
            return panel;
        }

        private PictureBox CreateFilterCyratiaObjectsIcon()
        {
            // Left 425 puts the icon just right of the 400-pixel search box, which starts at Left
            // 5.
            var icon = new PictureBox
            {
                Top = 23,
                Left = 425,
                SizeMode = PictureBoxSizeMode.AutoSize,
                BorderStyle = BorderStyle.FixedSingle,
                ForeColor = VsThemeColors.ToolWindowText,
                BackColor = VsThemeColors.ToolWindowBackground
            };

            icon.MouseClick += OnCyratiaObjectsFilterClick;

            return icon;
        }

        private Control CreateSearchBox()
        {
            // The panel's one-pixel padding around the borderless text box draws the input border
            // in the theme's border colour.
            var borderPanel = new Panel
            {
                BackColor = VsThemeColors.InputBorder,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Height = 18,
                Width = 400,
                Padding = new Padding(1)
            };

            var searchBox = new TextBox
            {
                Dock = DockStyle.Left,
                Width = 400,
                BorderStyle = BorderStyle.None,
                BackColor = VsThemeColors.InputBackground,
                ForeColor = VsThemeColors.ToolWindowText,
                Font = new Font(DefaultFont.FontFamily, 10)
            };
            searchBox.TextChanged += OnSearchPatternChanged;
            searchBox.KeyDown += OnNavigation;

            borderPanel.Controls.Add(searchBox);
            searchTextBox = searchBox;

            return borderPanel;
        }

        /// <summary>
        /// Up and Down move the highlight with wrap-around, Return opens it and Escape closes the
        /// pop-up; each is marked handled so the text box does not also act on it.
        /// </summary>
        private void OnNavigation(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Down:
                    MarkNext();
                    e.Handled = true;
                    break;
                case Keys.Up:
                    MarkPrevious();
                    e.Handled = true;
                    break;
                case Keys.Return:
                    e.Handled = true;
                    OpenSelected();
                    break;
                case Keys.Escape:
                    e.Handled = true;
                    Close();
                    break;
            }
        }

        private void OnSearchPatternChanged(object sender, EventArgs e)
        {
            // Old rows are removed first so no stale hits stay visible or selectable while new
            // results are sought.
            ClearSearchResults();
            SearchPatternChange?.Invoke();
        }

        private void OnCyratiaObjectsFilterClick(object sender, MouseEventArgs args)
        {
            // Only a left click toggles the flag; other buttons are ignored.
            if (args.Button != MouseButtons.Left)
                return;

            ShowCyratiaObjects = !ShowCyratiaObjects;
            ShowCyratiaObjectsChanged?.Invoke();
        }

        private void ClearSearchResults()
        {
            SuspendLayout();
            searchCountLabel.Text = string.Empty;
            // Clearing the index turns navigation and opening into no-ops until SetResult lists
            // rows again; matches keeps its old entries but nothing can reach them.
            selectedIndex = null;
            foreach (var row in matchesPanel.Controls.Cast<Control>().ToList())
                row.Dispose();
            matchesPanel.Controls.Clear();
            ResultPanel.Visible = false;
            ResumeLayout();
        }

        private void OpenSelected()
        {
            if (!selectedIndex.HasValue)
                return;

            var item = matches[selectedIndex.Value];
            ItemChoosen?.Invoke(item);
            Close();
        }

        private void MarkNext()
        {
            if (!selectedIndex.HasValue)
                return;

            // Wraps from the last row to the first: with 3 rows, index 2 moves to 0.
            var requestedSelected = selectedIndex.Value >= matchesPanel.Controls.Count - 1 ? 0 : selectedIndex.Value + 1;
            MarkAsSelected(requestedSelected);
        }

        private void MarkPrevious()
        {
            if (!selectedIndex.HasValue)
                return;

            // Wraps from the first row to the last: with 3 rows, index 0 moves to 2.
            var requestedSelected = selectedIndex.Value <= 0 ? matchesPanel.Controls.Count - 1 : selectedIndex.Value - 1;
            MarkAsSelected(requestedSelected);
        }

        private void MarkAsSelected(int requestedIndex)
        {
            // The old highlight is reset only when its index still names a row; its labels go back
            // to the normal text colour, and a transparent back colour lets the parent background
            // show through.
            if (selectedIndex.HasValue && selectedIndex.Value < matchesPanel.Controls.Count)
            {
                var currentlySelected = matchesPanel.Controls[selectedIndex.Value];

                currentlySelected.BackColor = Color.Transparent;

                foreach (var control in currentlySelected.Controls)
                {
                    var label = control as Label;
                    if (label == null)
                        continue;

                    label.ForeColor = VsThemeColors.ToolWindowText;
                }
            }
                
            // The requested row gets the selection colours and then becomes the one the next move
            // or open uses.
            var requestedSelected = matchesPanel.Controls[requestedIndex];
            requestedSelected.BackColor = VsThemeColors.SelectionBackground;

            foreach (var control in requestedSelected.Controls)
            {
                var label = control as Label;
                if (label == null)
                    continue;

                label.ForeColor = VsThemeColors.SelectionText;
            }

            selectedIndex = requestedIndex;
        }
    }
}
