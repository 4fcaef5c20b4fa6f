using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace WelvaVel
{
  internal static class AdvancedPage
  {
    static readonly Color BoxFill = Color.FromArgb(54, 54, 54);
    static readonly Color BoxEdge = Color.FromArgb(78, 78, 78);

    public static void Build(TableLayoutPanel page, Control title, Color cardFill,
      string root, List<EnvVar> env, Action<List<EnvVar>> save)
    {
      Build(page, title, cardFill, root, env, save, null);
    }

    static void Build(TableLayoutPanel page, Control title, Color cardFill,
      string root, List<EnvVar> env, Action<List<EnvVar>> save, ViewState view)
    {
      // The renderer library is looked up under the root folder; a missing file shows up through
      // the walk error or an empty catalog, not an exception out of Build.
      var prx = Path.Combine(root, "libs\\libSceVideoOut.prx");
      // A refresh builds the page again from the settings saved last, not from the list this build opened with.
      var savedEnv = env;
      // Every save goes through here so a later Refresh rebuilds from the last saved list rather
      // than the list this build was given.
      Action<List<EnvVar>> keep = delegate (List<EnvVar> list)
      {
        savedEnv = list;
        save(list);
      };

      // If the renderer cannot be read, the page still opens and shows why.
      List<RendererSwitch> catalog;
      string walkError = null;
      try { catalog = SwitchWalker.Walk(prx); }
      catch (Exception ex) { catalog = new List<RendererSwitch>(); walkError = ex.Message; }

      var switchNames = new HashSet<string>(catalog.Select(s => s.Name));
      var rendererDate = "";
      // The file time only decorates the count line, so any failure reading it leaves the text
      // empty.
      try { if (File.Exists(prx)) rendererDate = " · renderer from " + File.GetLastWriteTime(prx).ToString("MM-dd HH:mm", CultureInfo.InvariantCulture); }
      catch { }

      // Values of known switches, apart from everything else, which stays under Other.
      var values = new Dictionary<string, string>();
      var others = new List<EnvVar>();
      // A known switch that is present but disabled counts as an other variable, so it is kept as
      // it stands and not shown as changed.
      foreach (var v in env)
        if (switchNames.Contains(v.Name) && v.Enabled) values[v.Name] = v.Value;
        else others.Add(v);

      // Rebuilds the whole saved list on each change: known switches that have a value, in walk
      // order, then the others unchanged. A switch with no entry in values is written as no
      // variable at all.
      Action store = delegate
      {
        // Switches in walk order, then the other variables.
        var list = new List<EnvVar>();
        string val;
        foreach (var s in catalog)
          if (values.TryGetValue(s.Name, out val)) list.Add(new EnvVar { Name = s.Name, Value = val });
        list.AddRange(others);
        keep(list);
      };

      page.ColumnCount = 1;
      page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      page.Controls.Add(title);

      // Search, the two filters, Reset all, Refresh and the switch count.
      var filters = new FlowLayoutPanel { AutoSize = true, WrapContents = true, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 8) };
      var searchCard = new Card(Dark.Field) { AutoSize = false, Width = 260, Height = 30, Radius = 8, Edge = Color.Empty,
        Padding = new Padding(10, 7, 6, 6), Margin = new Padding(0, 0, 14, 0) };
      var search = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Margin = new Padding(0), AccessibleName = "Search switches" };
      // Cue banner text for the empty search box.
      const int EM_SETCUEBANNER = 0x1501;
      var clearSearch = new Label { Text = "✕", AutoSize = false, Size = new Size(18, 17), TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("Segoe UI Symbol", 8), ForeColor = Dark.DimText, BackColor = Dark.Field, Tag = "heading",
        Cursor = Cursors.Hand, Margin = new Padding(4, 0, 0, 0), Visible = false, AccessibleName = "Clear search", AccessibleRole = AccessibleRole.PushButton };
      clearSearch.MouseEnter += delegate { clearSearch.ForeColor = Dark.Text; };
      clearSearch.MouseLeave += delegate { clearSearch.ForeColor = Dark.DimText; };
      clearSearch.Click += delegate { search.Clear(); search.Focus(); };
      search.KeyDown += delegate (object sender, KeyEventArgs e)
      {
        if (e.KeyCode != Keys.Escape || search.TextLength == 0) return;
        // Escape clears the search first
        search.Clear();
        e.Handled = e.SuppressKeyPress = true;
      };
      search.TextChanged += delegate { clearSearch.Visible = search.TextLength > 0; };
      searchCard.ColumnStyles.Clear();
      searchCard.ColumnCount = 2;
      searchCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      searchCard.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      searchCard.Controls.Add(search, 0, 0);
      searchCard.Controls.Add(clearSearch, 1, 0);
      // The cue banner can only be set once the native edit control exists; wParam 1 keeps the
      // banner visible while the box has focus.
      search.HandleCreated += delegate { SendMessage(search.Handle, EM_SETCUEBANNER, (IntPtr)1, "Search names and descriptions"); };

      var showDiagnostics = new DarkCheckBox { Text = "Show diagnostics and tracing", AutoSize = true, Margin = new Padding(0, 6, 14, 0) };
      var onlyChanged = new DarkCheckBox { Text = "Only changed", AutoSize = true, Margin = new Padding(0, 6, 14, 0) };
      var reset = new Button { Text = "Reset all", AutoSize = true, Margin = new Padding(0, 1, 0, 0) };
      var refresh = new Button { Text = "Refresh", AutoSize = true, Margin = new Padding(8, 1, 0, 0), AccessibleName = "Refresh switches" };
      var barTips = new ToolTip();
      barTips.SetToolTip(refresh, "Read the switches and their descriptions again from libs\\libSceVideoOut.prx, e.g. after the renderer was rebuilt. Your settings are kept.");
      // The tooltip goes with the button.
      refresh.Disposed += delegate { barTips.Dispose(); };
      var count = new Label { AutoSize = true, ForeColor = Dark.DimText, Tag = "heading", BackColor = Color.Transparent, Margin = new Padding(14, 7, 0, 0) };
      filters.Controls.Add(searchCard);
      filters.Controls.Add(showDiagnostics);
      filters.Controls.Add(onlyChanged);
      filters.Controls.Add(reset);
      filters.Controls.Add(refresh);
      filters.Controls.Add(count);
      page.Controls.Add(filters);

      var box = new Card(cardFill) { Dock = DockStyle.Fill, Padding = new Padding(12), Margin = new Padding(0, 0, 0, 12) };
      box.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      var grid = CustomEnvironment.DarkGrid<SwitchGrid>("Experimental switches");
      grid.Dock = DockStyle.Fill;
      grid.Margin = new Padding(0);
      grid.AllowUserToDeleteRows = false;
      grid.MultiSelect = false;
      // Cell selection: the value column draws its own box, so a row highlight would be a second selection.
      grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
      grid.EditMode = DataGridViewEditMode.EditOnEnter;
      grid.ShowCellToolTips = false;                                                    // tips are shown by the hover timer below
      grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "Switch", ReadOnly = true,
        FillWeight = 40f, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.Programmatic });
      grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "setting", HeaderText = "Setting",
        FillWeight = 22f, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.Programmatic });
      grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "default", HeaderText = "When not set", ReadOnly = true,
        FillWeight = 38f, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.Programmatic });
      grid.Columns[2].DefaultCellStyle.ForeColor = Dark.DimText;
      grid.Columns[0].DefaultCellStyle.Font = new Font("Consolas", 9);
      grid.Columns[1].DefaultCellStyle.Padding = new Padding(9, 5, 9, 5);
      var group = new DataGridViewCellStyle { BackColor = Dark.Button, SelectionBackColor = Dark.Button,
        ForeColor = Dark.Text, SelectionForeColor = Dark.Text, Font = new Font("Segoe UI Semibold", 9) };
      var rowSwitch = new Dictionary<DataGridViewRow, RendererSwitch>();
      var headings = new List<KeyValuePair<DataGridViewRow, string>>();
      bool loading = true;
      string lastGroup = null;
      foreach (var s in catalog)
      {
        // Headings rely on the walk listing each group's switches together; a group that came back
        // later would get a second heading.
        if (s.Group != lastGroup)             // a heading row before each group, in walk order
        {
          lastGroup = s.Group;
          int h = grid.Rows.Add(lastGroup, "", "");
          // The Tag keeps the row's original position, which the comparer uses to return to walk
          // order and to order heading rows among themselves.
          grid.Rows[h].Tag = h;
          var gr = grid.Rows[h];
          gr.ReadOnly = true;
          gr.DefaultCellStyle = group;
          headings.Add(new KeyValuePair<DataGridViewRow, string>(gr, lastGroup));
        }
        int i = grid.Rows.Add(s.Name, "", s.Default);
        grid.Rows[i].Tag = i;
        var row = grid.Rows[i];
        rowSwitch[row] = s;
        string v;
        values.TryGetValue(s.Name, out v);
        row.Cells[1].Value = v ?? "";
        // Flag cells are read-only so EditOnEnter never opens a text editor on them; their value
        // changes only through toggle.
        row.Cells[1].ReadOnly = s.IsFlag;     // flags are toggled, not typed
        var tipText = Tip(s);
        foreach (DataGridViewCell cell in row.Cells) cell.ToolTipText = tipText;
        // Runs while loading is still true, so styling the rows here never reaches apply or store.
        Mark(row, v != null);
      }
      loading = false;

      box.Controls.Add(grid);
      page.Controls.Add(box);

      // The title row stays pinned while the switches scroll
      page.RowStyles.Clear();
      page.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // title
      page.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // filters
      page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // switches
      page.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // other variables

      // Default is the walk's own order. A header is a three state toggle: none, ascending, descending.
      // Group heading rows sort to the bottom whichever way.
      int sortColumn = -1;
      bool sortDescending = false;
      int lastShown = 0;
      Action filter = delegate
      {
        var find = search.Text.Trim();
        int shown = 0;
        grid.SuspendLayout();
        var shownGroups = new HashSet<string>();
        // Leave the current cell before rows are hidden.
        if (grid.CurrentCell != null && grid.CurrentCell.RowIndex >= 0) grid.CurrentCell = null;
        // Heading rows are not keys of rowSwitch, so this loop leaves them to the headings pass
        // below.
        foreach (var pair in rowSwitch)                                 // the switches, and only those
        {
          var switch_ = pair.Value;
          var changed = values.ContainsKey(switch_.Name);
          // A diagnostic switch stays visible without the diagnostics filter once it has a value,
          // so a changed setting can't be hidden by that filter.
          var visible = (showDiagnostics.Checked || !switch_.Diagnostic || changed)
            && (!onlyChanged.Checked || changed)
            && (find.Length == 0 || switch_.Name.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0
                || switch_.Tooltip.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0);
          pair.Key.Visible = visible;
          if (visible) { shown++; shownGroups.Add(switch_.Group); }
        }
        // Headings show only for groups with visible switches, and not while sorted.
        foreach (var h in headings) h.Key.Visible = sortColumn < 0 && shownGroups.Contains(h.Value);
        grid.ResumeLayout();
        count.Text = walkError != null ? "Could not read libs\\libSceVideoOut.prx: " + walkError
          : catalog.Count == 0 ? "No WELVAVEL_ or SHADGT_ switches found in libs\\libSceVideoOut.prx"
          : shown + " of " + catalog.Count + " switches, " + values.Count + " changed" + rendererDate;
        lastShown = shown;
      };

      Action<DataGridViewRow> apply = delegate (DataGridViewRow row)
      {
        RendererSwitch switch_;
        // Skipped during the initial fill and during Reset all, and for heading rows, which have
        // no switch.
        if (loading || !rowSwitch.TryGetValue(row, out switch_)) return;
        var v = (row.Cells[1].Value as string ?? "").Trim();
        // An empty value is always accepted and means unset; anything else must pass Valid for the
        // switch's kind.
        var bad = v.Length == 0 || Valid(switch_, v) ? "" : "Not saved: " + KindHint(switch_) + ".";
        // The grid keeps the typed text and shows why it was not saved.
        row.ErrorText = bad;
        // A refused value is removed from values, so the saved setting falls back to unset while
        // the cell still shows the typed text.
        if (v.Length == 0 || bad.Length > 0) values.Remove(switch_.Name);
        else values[switch_.Name] = v;
        Mark(row, values.ContainsKey(switch_.Name));
        store();
        // Only the count text is updated, not the filter, so a row stays visible until the next
        // filter even if Only changed would now hide it.
        if (walkError == null && catalog.Count > 0)
          count.Text = lastShown + " of " + catalog.Count + " switches, " + values.Count + " changed" + rendererDate;
      };
      grid.CellValueChanged += delegate (object sender, DataGridViewCellEventArgs e)
      {
        if (e.RowIndex >= 0 && e.ColumnIndex == 1) apply(grid.Rows[e.RowIndex]);
      };
      // Data errors in the grid are ignored.
      grid.DataError += delegate (object sender, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
      // Tells the grid which rows are switches as against group headings.
      grid.IsSwitch = delegate (DataGridViewRow row) { return rowSwitch.ContainsKey(row); };

      // Switch descriptions are shown after the hover delay, just below the pointer.
      var switchTip = new ToolTip { UseAnimation = false, UseFading = false };
      var tipDelay = new Timer { Interval = SystemInformation.MouseHoverTime };
      int tipRow = -1, pendingRow = -1;                                           // -1 is "none"
      Action hideTip = delegate
      {
        tipDelay.Stop();
        pendingRow = -1;
        if (tipRow < 0) return;
        tipRow = -1;
        switchTip.Hide(grid);
      };
      grid.CellMouseEnter += delegate (object sender, DataGridViewCellEventArgs e)
      {
        // Moving between cells of the row whose tip is already shown keeps the tip up.
        if (e.RowIndex == tipRow && tipRow >= 0) return;
        hideTip();                                                      // off a previous cell, or off an unannotated one
        if (e.RowIndex < 0 || !rowSwitch.ContainsKey(grid.Rows[e.RowIndex])) return;
        pendingRow = e.RowIndex;
        tipDelay.Start();
      };
      tipDelay.Tick += delegate
      {
        tipDelay.Stop();
        var row = pendingRow;
        pendingRow = -1;
        // The row may have gone since the hover began, after a refresh or sort, so the index is
        // checked against the current row count.
        if (row < 0 || row >= grid.Rows.Count) return;
        var at = grid.PointToClient(Cursor.Position);
        // The pointer may have left the row since the hover began.
        var hit = grid.HitTest(at.X, at.Y);
        if (hit.RowIndex != row) return;
        var text = grid.Rows[row].Cells[0].ToolTipText;
        if (string.IsNullOrEmpty(text)) return;
        tipRow = row;
        // Offset below and right of the pointer so the tip does not cover the cursor.
        switchTip.Show(text, grid, at.X + 14, at.Y + 22);
      };
      grid.MouseLeave += delegate { hideTip(); };
      grid.MouseDown += delegate { hideTip(); };
      grid.KeyDown += delegate { hideTip(); };
      grid.Scroll += delegate { hideTip(); };
      grid.VisibleChanged += delegate { if (!grid.Visible) hideTip(); };                // tab switch
      grid.Disposed += delegate { tipDelay.Dispose(); switchTip.Dispose(); };           // disposed with the grid

      // The value column is owner drawn.
      grid.RowTemplate.Height = 26;
      // Rows added before the template height was set keep their old height, so each one is set by
      // hand.
      foreach (DataGridViewRow row in grid.Rows) row.Height = 26;
      grid.CellPainting += delegate (object sender, DataGridViewCellPaintingEventArgs e)
      {
        if (e.RowIndex < 0 || e.ColumnIndex != 1) return;
        RendererSwitch switch_;
        if (!rowSwitch.TryGetValue(grid.Rows[e.RowIndex], out switch_)) return;
        // Heading rows fall through to default painting since they have no switch.
        e.PaintBackground(e.ClipBounds, (e.State & DataGridViewElementStates.Selected) != 0);
        if (switch_.IsFlag)
        {
          PaintToggle(e.Graphics, e.CellBounds, switch_, Convert.ToString(e.Value) ?? "", grid.Font);
          e.Handled = true;
          return;
        }
        var b = new Rectangle(e.CellBounds.X + 4, e.CellBounds.Y + 3, e.CellBounds.Width - 10, e.CellBounds.Height - 7);
        var g = e.Graphics;
        var prev = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool current = grid.CurrentCell != null && grid.CurrentCell.RowIndex == e.RowIndex && grid.CurrentCell.ColumnIndex == 1;
        Dark.FillRounded(g, BoxFill, b, 4);
        // The border is lit on the current cell.
        using (var path = Dark.RoundedRect(new RectangleF(b.X + 0.5f, b.Y + 0.5f, b.Width - 1, b.Height - 1), 4))
        using (var pen = new Pen(current ? Dark.AccentText : BoxEdge))
          g.DrawPath(pen, path);
        g.SmoothingMode = prev;

        // An empty cell shows the default, or "value", dimmed
        var text = Convert.ToString(e.FormattedValue) ?? "";
        bool placeholder = false;
        var textBounds = new Rectangle(b.X + 6, b.Y, b.Width - 12, b.Height);
        if (text.Length == 0)
        {
          // An undescribed switch shows "value" even if a default string exists, since that
          // default comes with no description.
          text = switch_.Described && switch_.Default.Length > 0 ? switch_.Default : "value";
          placeholder = true;
        }
        var textColor = placeholder ? Color.FromArgb(120, 120, 120) : e.CellStyle.ForeColor;
        TextRenderer.DrawText(g, text, placeholder ? grid.Font : e.CellStyle.Font, textBounds, textColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        e.Handled = true;
      };

      // Boxed while editing, so a value is never typed blind
      grid.EditingControlShowing += delegate (object sender, DataGridViewEditingControlShowingEventArgs e)
      {
        e.Control.BackColor = BoxFill;
        e.Control.ForeColor = Dark.Text;
        var textBox = e.Control as TextBox;
        if (textBox != null) textBox.BorderStyle = BorderStyle.None;   // the cell draws the box
      };

      // A click or Space toggles a flag; unset means the default applies and saves nothing.
      Action<int> toggle = delegate (int rowIndex)
      {
        if (rowIndex < 0) return;
        RendererSwitch switch_;
        if (!rowSwitch.TryGetValue(grid.Rows[rowIndex], out switch_) || !switch_.IsFlag) return;
        var cell = grid.Rows[rowIndex].Cells[1];
        bool known;
        var defaultOn = DefaultOn(switch_, out known);
        var current = Convert.ToString(cell.Value) ?? "";
        // When the default can't be read, the cycle is unset, then 1, then 0, then unset again.
        if (!known) cell.Value = current.Length == 0 ? "1" : current == "0" ? "" : "0";
        else
        {
          // With a known default the toggle flips what the switch amounts to, so unset and a value
          // equal to the default both count as the default.
          var target = !IsOn(current, defaultOn);
          // Example: with the default on, unset becomes "0" and "0" becomes unset; "1" is never
          // written.
          cell.Value = target == defaultOn ? "" : target ? "1" : "0";     // back to no variable when it matches the default
        }
      };
      grid.CellMouseClick += delegate (object sender, DataGridViewCellMouseEventArgs e)
      {
        if (e.Button == MouseButtons.Left && e.ColumnIndex == 1) toggle(e.RowIndex);
      };
      // The second click of a fast pair arrives as a double click.
      grid.CellMouseDoubleClick += delegate (object sender, DataGridViewCellMouseEventArgs e)
      {
        // Without this, a quick second click would be swallowed and the flag would toggle once
        // instead of twice.
        if (e.Button == MouseButtons.Left && e.ColumnIndex == 1) toggle(e.RowIndex);
      };
      grid.CellMouseMove += delegate (object sender, DataGridViewCellMouseEventArgs e)
      {
        RendererSwitch switch_;
        var overFlag = e.RowIndex >= 0 && e.ColumnIndex == 1
          && rowSwitch.TryGetValue(grid.Rows[e.RowIndex], out switch_) && switch_.IsFlag;
        grid.Cursor = overFlag ? Cursors.Hand : Cursors.Default;
      };
      // Repaint the value cell as the caret enters and leaves it
      grid.CellEnter += delegate (object sender, DataGridViewCellEventArgs e) { if (e.ColumnIndex == 1) grid.InvalidateCell(e.ColumnIndex, e.RowIndex); };
      grid.CellLeave += delegate (object sender, DataGridViewCellEventArgs e) { if (e.ColumnIndex == 1) grid.InvalidateCell(e.ColumnIndex, e.RowIndex); };
      grid.KeyDown += delegate (object sender, KeyEventArgs e)
      {
        var current = grid.CurrentCell;
        if (current == null || current.ColumnIndex != 1 || grid.IsCurrentCellInEditMode) return;
        if (!rowSwitch.ContainsKey(grid.Rows[current.RowIndex])) return;
        // Space only toggles read-only cells, which are the flags; typed values keep Space for
        // editing.
        if (e.KeyCode == Keys.Space && current.ReadOnly)
        {
          toggle(current.RowIndex);
          e.Handled = true;
          return;
        }
        if (e.KeyCode != Keys.Delete && e.KeyCode != Keys.Back) return;   // Back is the same reset on the value cell
        // Setting the value raises CellValueChanged, so apply clears the switch and saves.
        current.Value = "";
        e.Handled = true;
      };

      search.TextChanged += delegate { filter(); };
      showDiagnostics.CheckedChanged += delegate { filter(); };
      onlyChanged.CheckedChanged += delegate { filter(); };
      reset.Click += delegate
      {
        // Nothing to reset means no dialog.
        if (values.Count == 0) return;
        if (MessageBox.Show(page.FindForm(), "Return all " + values.Count + " changed switches to their defaults?",
          "Reset all", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        // Suppresses apply for each cell; values is cleared and stored once afterwards.
        loading = true;                                                       // one store for the whole clear
        foreach (var pair in rowSwitch)
        {
          pair.Key.Cells[1].Value = "";
          pair.Key.ErrorText = "";
          Mark(pair.Key, false);
        }
        loading = false;
        values.Clear();
        store();
        filter();
      };

      // On means on. A switch left unset counts as on where its default is.
      Func<DataGridViewRow, int> settingRank = delegate (DataGridViewRow row)
      {
        RendererSwitch switch_;
        // Heading rows rank 2; they never reach this through compare, which handles them first.
        if (!rowSwitch.TryGetValue(row, out switch_)) return 2;
        var value = Convert.ToString(row.Cells[1].Value) ?? "";
        // A typed value ranks by whether anything is set: set 0, empty 1.
        if (!switch_.IsFlag) return value.Length > 0 ? 0 : 1;
        bool known;
        // A flag ranks by its effect, so an unset flag with an on default sorts with the ones set
        // on.
        return IsOn(value, DefaultOn(switch_, out known)) ? 0 : 1;
      };
      Comparison<DataGridViewRow> compare = delegate (DataGridViewRow a, DataGridViewRow b)
      {
        // Back to the walk's order.
        if (sortColumn < 0) return ((int)a.Tag).CompareTo((int)b.Tag);
        var ga = !rowSwitch.ContainsKey(a);
        var gb = !rowSwitch.ContainsKey(b);
        if (ga || gb)
        {
          if (ga && gb) return ((int)a.Tag).CompareTo((int)b.Tag);    // both are group rows at any column
          // Heading rows go last whichever direction the sort runs, as sortDescending is applied
          // only below.
          return ga ? 1 : -1;                                         // a group row at the bottom
        }
        var c = sortColumn == 1
          ? settingRank(a).CompareTo(settingRank(b))                  // by what the setting amounts to
          : string.Compare(Convert.ToString(a.Cells[sortColumn].Value),
            Convert.ToString(b.Cells[sortColumn].Value), StringComparison.OrdinalIgnoreCase);
        if (sortDescending) c = -c;
        // The tie-break by name is applied after the direction, so ties always read A to Z.
        return c == 0 ? string.CompareOrdinal(Convert.ToString(a.Cells[0].Value),   // ties by name
          Convert.ToString(b.Cells[0].Value)) : c;
      };
      grid.ColumnHeaderMouseClick += delegate (object sender, DataGridViewCellMouseEventArgs e)
      {
        if (e.Button != MouseButtons.Left) return;
        // Commit an edit before sorting
        if (grid.IsCurrentCellInEditMode) grid.EndEdit();
        // Clicking a new column starts ascending; the same column goes ascending, descending, then
        // unsorted.
        if (sortColumn != e.ColumnIndex) { sortColumn = e.ColumnIndex; sortDescending = false; }
        else if (!sortDescending) sortDescending = true;
        else sortColumn = -1;                                            // the third stop is the walk's order again
        foreach (DataGridViewColumn column in grid.Columns)              // only the sorted column draws one
          column.HeaderCell.SortGlyphDirection = column.Index != sortColumn ? SortOrder.None
            : sortDescending ? SortOrder.Descending : SortOrder.Ascending;
        // Leave the current cell while every row is still in place.
        grid.CurrentCell = null;
        grid.Sort(new RowComparer(compare));
        // Runs after the sort to show or hide headings for the new sortColumn.
        filter();
        // Scroll to the first visible row.
        var first = grid.Rows.GetFirstRow(DataGridViewElementStates.Visible);
        if (first >= 0 && grid.FirstDisplayedScrollingRowIndex != first) grid.FirstDisplayedScrollingRowIndex = first;
      };

      filter();

      // Everything that is not a known switch
      var otherCard = new Card(cardFill) { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 14), Margin = new Padding(0) };
      otherCard.Controls.Add(new Label { Text = "Other environment variables", AutoSize = true, Font = new Font("Segoe UI Semibold", 11), Margin = new Padding(0, 0, 0, 8) });
      Control otherEditor;
      otherCard.Controls.Add(otherEditor = CustomEnvironment.Editor(others, delegate (List<EnvVar> list)
      {
        // The editor hands back its whole list; it replaces others and all settings are saved
        // again.
        others = list;
        store();
      }));
      page.Controls.Add(otherCard);

      // The other variables take at most a third of the page, so the switch list keeps its room.
      Action cap = delegate
      {
        // The floor of 120 pixels keeps the editor usable on a short page; width 0 leaves the
        // width unlimited.
        otherCard.MaximumSize = new Size(0, Math.Max(120, page.ClientSize.Height / 3));
        // The editor's own sizing, if it offers one, runs again.
        var heights = otherEditor.Tag as Action;
        if (heights != null) heights();
      };
      EventHandler onResize = delegate { cap(); };
      page.Resize += onResize;
      cap();
      // Builds this tab again from the renderer on disk, keeping the settings and the filter state.
      refresh.Click += delegate
      {
        // Ends an open edit so the value typed is saved before the page is rebuilt.
        if (grid.IsCurrentCellInEditMode) grid.EndEdit();
        var state = new ViewState { Search = search.Text, Diagnostics = showDiagnostics.Checked, OnlyChanged = onlyChanged.Checked };
        var owner = page.FindForm();
        // Everything but the title row is torn down and built again.
        page.SuspendLayout();
        // The handler captures this build's controls; it is detached so no disposed card is
        // resized.
        page.Resize -= onResize;
        var rebuilt = new List<Control>();
        foreach (Control c in page.Controls)
          if (c != title) rebuilt.Add(c);
        page.Controls.Clear();
        page.RowStyles.Clear();
        page.ColumnStyles.Clear();
        // Controls are disposed only after being removed, so their Disposed handlers free the
        // tooltips and timer.
        foreach (var c in rebuilt) c.Dispose();
        // savedEnv holds the list from the last save, not the one this build opened with.
        Build(page, title, cardFill, root, savedEnv, save, state);
        Dark.Apply(page);                     // theme
        if (cardFill.A < 255) Dark.SeeThrough(page);   // translucent background
        page.ResumeLayout(true);
        page.Invalidate(true);
        // Focus would otherwise remain on a disposed button.
        if (owner != null) owner.ActiveControl = null;
      };

      // Applied last so the filter handlers are already wired and run with the restored state.
      if (view != null)
      {
        search.Text = view.Search;
        showDiagnostics.Checked = view.Diagnostics;
        onlyChanged.Checked = view.OnlyChanged;
      }
    }

    // The word at the start of the text, ordinal, not followed by a letter or digit.
    static bool StartsWithWord(string text, string word)
    {
      if (!text.StartsWith(word, StringComparison.Ordinal)) return false;
      // Example: "on" matches "on by default" but not "once", as the next character must not be a
      // letter or digit.
      return text.Length == word.Length || !char.IsLetterOrDigit(text[word.Length]);
    }

    // Reads the default text by its first word. Known stays false where no word decides it,
    // or where a condition word follows.
    static bool DefaultOn(RendererSwitch s, out bool known)
    {
      var value = s.Default.Trim().ToLowerInvariant();
      known = false;
      bool on = false, decided = false;
      // On words are tried before off words, and the first match wins; the matched word is cut off
      // before the conditions are read.
      foreach (var w in OnWords)
        if (!decided && StartsWithWord(value, w)) { on = true; decided = true; value = value.Substring(w.Length); }
      foreach (var w in OffWords)
        if (!decided && StartsWithWord(value, w)) { on = false; decided = true; value = value.Substring(w.Length); }
      // No deciding word means off, with known false.
      if (!decided) return false;
      // A condition word returns the guessed value but leaves known false, so toggling then cycles
      // through 1, 0 and unset. The match is on substrings, so "mode" also matches inside longer
      // words.
      foreach (var w in ConditionalWords) if (value.Contains(w)) return on;
      known = true;
      return on;
    }

    static bool IsOn(string value, bool defaultOn)
    {
      // Unset falls back to the default; any set value other than "0" counts as on.
      return value.Length == 0 ? defaultOn : value != "0";
    }

    // A toggle badge and its word: Default, On or Off, the latter two marked "(default)" while unset.
    static void PaintToggle(Graphics g, Rectangle cell, RendererSwitch switch_, string value, Font font)
    {
      bool known;
      var defaultOn = DefaultOn(switch_, out known);
      var set = value.Length > 0;
      var on = IsOn(value, defaultOn);
      var dflt = !set && !known;                                   // unset, and the default could not be read
      var badge = new RectangleF(cell.X + 8, cell.Y + (cell.Height - 16) / 2f, 32, 16);
      var prev = g.SmoothingMode;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // Set on uses the accent, on only by default uses a dark red, and off or unknown stays the
      // box color.
      var fill = dflt ? BoxFill : on ? set ? Dark.Accent : Color.FromArgb(104, 56, 60) : BoxFill;
      Dark.FillRounded(g, fill, badge, 8);
      // An off or unknown badge gets an outline, lit when the value is set.
      if (!on || dflt)
        using (var path = Dark.RoundedRect(new RectangleF(badge.X + 0.5f, badge.Y + 0.5f, badge.Width - 1, badge.Height - 1), 8f))
        using (var pen = new Pen(set ? Dark.AccentText : BoxEdge))
          g.DrawPath(pen, path);
      const float d = 12;
      // Default seats its spot in the middle
      var x = dflt ? badge.X + (badge.Width - d) / 2 : on ? badge.Right - d - 2 : badge.X + 2;
      // The knob is bright when set, or on by default, and grey otherwise.
      using (var brush = new SolidBrush(on && !dflt || set ? Color.White : Color.FromArgb(170, 170, 170)))
        g.FillEllipse(brush, x, badge.Y + 2, d, d);
      g.SmoothingMode = prev;

      var text = dflt ? "Default" : (on ? "On" : "Off") + (set ? "" : "  (default)");
      var rest = new Rectangle((int)badge.Right + 8, cell.Y, cell.Right - (int)badge.Right - 10, cell.Height);
      TextRenderer.DrawText(g, text, font, rest, set ? Dark.AccentText : Dark.DimText, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }

    static void Mark(DataGridViewRow row, bool changed)
    {
      // Switch name and value are lit the same way when changed.
      row.Cells[1].Style.ForeColor = changed ? Dark.AccentText : Dark.Text;
      row.Cells[1].Style.SelectionForeColor = changed ? Dark.AccentText : Dark.Text;
      row.Cells[0].Style.ForeColor = changed ? Dark.AccentText : Dark.Text;
    }

    static string KindHint(RendererSwitch s)
    {
      switch (s.Kind)
      {
        case "int": return "a whole number";
        case "hex": return "a hexadecimal number such as 0xFFFF0000";
        case "float": return "a number such as 1.5";
        default: return "letters and digits";
      }
    }

    static bool Valid(RendererSwitch s, string value)
    {
      // A value with a line break is refused.
      if (value.IndexOf('\n') >= 0 || value.IndexOf('\r') >= 0) return false;
      switch (s.Kind)
      {
        case "int":
          { long n; return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n); }
        case "hex":
          {
            // A hex value may carry the 0x prefix; without it, plain hex digits are also taken.
            var t = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value.Substring(2) : value;
            ulong n; long i;
            // A signed decimal is accepted too, so a negative number passes although HexNumber
            // alone would refuse it.
            return t.Length > 0 && ulong.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out n)
              || long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out i);
          }
        case "float":
          { double n; return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out n); }
        default:
          // Other kinds take any text without line breaks.
          return true;
      }
    }

    static string Tip(RendererSwitch s)
    {
      // A switch without a description still gets a tip, at the same wrap width.
      if (!s.Described) return Wrap(s.Name + " is read by this renderer build (libs\\libSceVideoOut.prx) but has no description in it. Most switches take 1 to turn on and 0 to turn off.", 72);
      var tip = new StringBuilder(Wrap(s.Tooltip, 72));
      // The narrower widths leave room for the labels put before these parts.
      if (s.Values.Length > 0) tip.Append("\n\nValues: ").Append(Wrap(s.Values, 64));
      if (s.Default.Length > 0) tip.Append("\nWhen not set: ").Append(Wrap(s.Default, 60));
      if (s.Diagnostic) tip.Append("\n\nDiagnosis only: adds logging or dumps.");
      return tip.ToString();
    }

    // The descriptions are single paragraphs; wrapped on spaces only, so a long name stays whole.
    static string Wrap(string text, int width)
    {
      var line = new StringBuilder();
      var length = 0;
      foreach (var word in (text ?? "").Split(' '))
      {
        // A word longer than the width still goes on a line of its own unbroken; example, width
        // 10: "aa bbbb cccc" gives "aa bbbb" and "cccc".
        if (length > 0 && length + 1 + word.Length > width) { line.Append('\n'); length = 0; }
        else if (length > 0) { line.Append(' '); length++; }
        line.Append(word);
        length += word.Length;
      }
      return line.ToString();
    }

    // The words a switch's default text starts with for on and for off.
    static readonly string[] OnWords = { "on", "1", "enabled", "true", "yes" };
    static readonly string[] OffWords = { "off", "0", "disabled", "false", "no", "unset", "not set" };

    // Words after the first one that make the default depend on a condition.
    static readonly string[] ConditionalWords = { "with", "when", "if", "unless", "only", "except", "elsewhere", "otherwise",
      "depend", "nvidia", "amd", "intel", "radeon", "gcn", "rdna", "driver", "vk_", "extension", "native", "fsr", "dlss", "frame gen",
      "launcher", "setting", "mode", "build", "older", "newer" };

    // The search text and the filters, kept across a refresh.
    sealed class ViewState
    {
      public string Search = "";
      public bool Diagnostics;
      public bool OnlyChanged;
    }

    /// <summary>
    /// Used only to set the cue banner on the search box.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);
  }
}
