/*
 * Keeps a list of user environment variables as FLAG|NAME=VALUE lines, applies the enabled ones to
 * a ProcessStartInfo, and edits them in a dark-styled grid that saves the list after every change.
 * It also scans a renderer binary for NUL-terminated switch names and optional "RYGTSW1|" metadata
 * records. Those are merged into RendererSwitch entries and ordered by a fixed group list. A
 * DataGridView subclass makes Tab jump between switch rows. A comparer adapts a typed comparison
 * for row sorting. Name validation in CustomEnvironment is shared by the line parser, the editor
 * and the binary scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace WelvaVel {
/// <summary>
/// Converts variable entries to and from single-line text, applies them to a process start, and
/// builds the grid editor for them.
/// </summary>
internal static class CustomEnvironment {
    //  Stored as FLAG|NAME=VALUE, one entry per variable, where FLAG is 1 for enabled and 0 for disabled.
    const string InvalidName = "Not saved: names use letters, digits and _ only (no = or spaces).";

    //  Names are identifiers: letters, digits and _ only.
    public static bool IsValidName(string name) {
        // Empty names and names over 255 characters are rejected before the character check.
        if (string.IsNullOrEmpty(name) || name.Length > 255)
            return false;
        foreach (char c in name)
            if (!(c == '_' || c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9'))
                return false;
        return true;
    }

    /// <summary>
    /// For example "1|PATH=C:\x" gives an enabled entry named PATH with value "C:\x". "0|A=" gives
    /// a disabled entry A with an empty value.
    /// </summary>
    public static EnvVar Parse(string text) {
        //  The flag is the first character and must be followed by '|'; anything else is not an entry.
        if (text == null || text.Length < 3 || text[1] != '|')
            return null;

        // Any flag character other than '1' reads as disabled, so '0', 'x' or ' ' all give a
        // disabled entry.
        bool enabled = text[0] == '1';
        string body = text.Substring(2);
        // The first '=' splits name from value, so a value may itself contain '=': "1|A=b=c" has
        // the value "b=c".
        int equals = body.IndexOf('=');
        // A result of -1 means there is no '=', and 0 means the name is empty; both are rejected.
        if (equals <= 0)
            return null;

        EnvVar entry = new EnvVar { Enabled = enabled, Name = body.Substring(0, equals), Value = body.Substring(equals + 1) };
        return IsValidName(entry.Name) ? entry : null;
    }

    public static string Format(EnvVar entry) {
        // Only the value is cleaned here. The name is written as given, so a name that passed
        // IsValidName reads back unchanged through Parse.
        return (entry.Enabled ? "1" : "0") + "|" + entry.Name + "=" + Clean(entry.Value);
    }

    //  Line breaks are stripped so every entry stays on a single line.
    static string Clean(string value) {
        return (value ?? "").Replace("\r", "").Replace("\n", "");
    }

    /// <summary>
    /// Returns how many entries were acted on, counting removals as well as sets. Disabled entries
    /// and entries with invalid names are skipped and not counted.
    /// </summary>
    public static int Apply(ProcessStartInfo start, IEnumerable<EnvVar> entries) {
        int applied = 0;
        foreach (EnvVar entry in entries) {
            if (!entry.Enabled || !IsValidName(entry.Name))
                continue;
            //  An empty value removes the variable.
            string value = Clean(entry.Value);
            // Entries run in order, so with duplicate names the last one wins. For example,
            // setting A=1 and then A with an empty value leaves A removed.
            if (value.Length == 0)
                start.EnvironmentVariables.Remove(entry.Name);
            else
                start.EnvironmentVariables[entry.Name] = value;
            applied++;
        }
        return applied;
    }

    /// <summary>
    /// Each entry gets a new EnvVar with the same field values, so toggling or renaming in the copy
    /// leaves the source entries as they were.
    /// </summary>
    public static List<EnvVar> Copy(IEnumerable<EnvVar> entries) {
        List<EnvVar> copy = new List<EnvVar>();
        foreach (EnvVar entry in entries)
            copy.Add(new EnvVar { Enabled = entry.Enabled, Name = entry.Name, Value = entry.Value });
        return copy;
    }

    public static DataGridView DarkGrid(string accessibleName) {
        return DarkGrid<DataGridView>(accessibleName);
    }

    /// <summary>
    /// The new() constraint lets callers get a subclass such as SwitchGrid with the same dark
    /// styling. Rows can be deleted but not added through the grid's own blank row.
    /// </summary>
    public static T DarkGrid<T>(string accessibleName) where T : DataGridView, new() {
        T grid = new T { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 6), AllowUserToAddRows = false, AllowUserToDeleteRows = true, AllowUserToResizeRows = false, RowHeadersVisible = true, RowHeadersWidth = 24, RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true, BorderStyle = BorderStyle.None, CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, ColumnHeadersHeight = 24, EnableHeadersVisualStyles = false, BackgroundColor = Dark.Field, GridColor = Dark.Border, EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2, AccessibleName = accessibleName };
        grid.DefaultCellStyle.BackColor = Dark.Field;
        grid.DefaultCellStyle.ForeColor = Dark.Text;
        grid.DefaultCellStyle.SelectionBackColor = Dark.ButtonHover;
        grid.DefaultCellStyle.SelectionForeColor = Dark.Text;
        grid.DefaultCellStyle.Font = new Font("Consolas", 9f);
        grid.ColumnHeadersDefaultCellStyle.BackColor = Dark.Button;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Dark.DimText;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Dark.Button;
        grid.RowHeadersDefaultCellStyle.BackColor = Dark.Field;
        grid.RowHeadersDefaultCellStyle.SelectionBackColor = Dark.ButtonHover;
        grid.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        return grid;
    }

    /// <summary>
    /// Every edit, checkbox flip or row removal calls save with a fresh list built from the grid.
    /// The caller receives the whole list each time, not a change.
    /// </summary>
    public static Control Editor(List<EnvVar> entries, Action<List<EnvVar>> save) {
        TableLayoutPanel panel = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = new Padding(0) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        Label note = new Label { Text = "Set for GT7.exe when it starts, over the launcher's own. Names: letters, digits and _. An empty value removes the variable. Restart the game to apply.", AutoSize = true, MaximumSize = new Size(380, 0), ForeColor = Color.Silver, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 6) };
        panel.Controls.Add(note);

        DataGridView grid = DarkGrid("Custom environment variables");
        grid.Dock = DockStyle.Top;
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "on", HeaderText = "On", Width = 36, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "Name", FillWeight = 45f, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "value", HeaderText = "Value", FillWeight = 55f, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });

        foreach (EnvVar entry in entries)
            grid.Rows.Add(entry.Enabled, entry.Name, entry.Value);

        //  Set while the editor changes cells itself, so those changes are not stored.
        bool loading = false;
        // Rebuilds the list from the grid rows. Rows whose trimmed name is empty or invalid are
        // dropped, so a newly added row is stored only once it has a valid name.
        Action store = delegate {
            if (loading)
                return;
            List<EnvVar> updated = new List<EnvVar>();
            foreach (DataGridViewRow row in grid.Rows) {
                string name = ((row.Cells[1].Value as string) ?? "").Trim();
                if (!IsValidName(name))
                    continue;
                // An unset checkbox cell holds no bool and counts as disabled.
                updated.Add(new EnvVar { Enabled = (row.Cells[0].Value is bool) && (bool)row.Cells[0].Value, Name = name, Value = (row.Cells[2].Value as string) ?? "" });
            }
            save(updated);
        };

        // Marks the row but never cancels the edit. An empty name is not flagged because store
        // drops it silently anyway.
        grid.CellValidating += delegate(object sender, DataGridViewCellValidatingEventArgs e) {
            if (e.ColumnIndex != 1) return;
            string name = ((e.FormattedValue as string) ?? "").Trim();
            grid.Rows[e.RowIndex].ErrorText = name.Length == 0 || IsValidName(name) ? "" : InvalidName;
        };
        grid.CellEndEdit += delegate(object sender, DataGridViewCellEventArgs e) {
            //  Names are trimmed, so a pasted trailing space does not end up in the stored name.
            if (e.ColumnIndex == 1) {
                // Trimming rewrites the cell, which raises CellValueChanged; loading keeps that
                // from saving a second time. Store already trims names when it reads them.
                DataGridViewCell edited = grid.Rows[e.RowIndex].Cells[1];
                loading = true;
                edited.Value = ((edited.Value as string) ?? "").Trim();
                loading = false;
            }
            string current = (grid.Rows[e.RowIndex].Cells[1].Value as string) ?? "";
            // The error text is worked out again after the trim, because a name that had only
            // spaces around it is valid once trimmed.
            grid.Rows[e.RowIndex].ErrorText = current.Length == 0 || IsValidName(current) ? "" : InvalidName;
        };
        //  Commits the checkbox the moment it flips, so CellValueChanged stores it. Without this a checkbox
        // only commits when focus leaves the grid, and the flag would be lost if the dialog closed first.
        grid.CurrentCellDirtyStateChanged += delegate {
            if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewCheckBoxCell)
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // Fires after a cell commit, including the committed checkbox flips.
        grid.CellValueChanged += delegate { store(); };
        // Both this handler and the fit handler below run on removal, in the order they were
        // subscribed: store first, then fit.
        grid.RowsRemoved += delegate { store(); };

        //  Grows with its rows instead of scrolling inside a small box, up to the space the dialog has.
        Action fit = delegate {
            // At least one row of height is kept, so an empty grid still shows a blank row under
            // the headers.
            int rows = Math.Max(1, grid.Rows.Count);
            int wanted = grid.ColumnHeadersHeight + rows * grid.RowTemplate.Height + 2;
            int available = int.MaxValue;
            // Uses the first control, from the panel up through its parents, that has a maximum
            // height. The height of everything in the panel other than the grid and a 40 pixel
            // margin are subtracted from it. Example: a maximum of 600 with a panel of 300 holding
            // a 200 pixel grid gives 600 - 100 - 40 = 460.
            for (Control c = panel; c != null; c = c.Parent) {
                if (c.MaximumSize.Height > 0) {
                    available = c.MaximumSize.Height - (panel.Height - grid.Height) - 40;
                    break;
                }
            }
            // The result is never below the header plus one row, even if the space worked out is
            // smaller or negative.
            grid.Height = Math.Max(grid.ColumnHeadersHeight + grid.RowTemplate.Height + 2, Math.Min(wanted, available));
        };
        grid.RowsAdded += delegate { fit(); };
        grid.RowsRemoved += delegate { fit(); };
        panel.Resize += delegate { fit(); };
        fit();
        // The Tag holds the fit action, so code holding only the returned Control can run the
        // sizing again as an Action.
        panel.Tag = fit;
        panel.Controls.Add(grid);

        FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent, WrapContents = false, Margin = new Padding(0) };
        Button add = new Button { Text = "Add", AutoSize = true, Margin = new Padding(0, 0, 8, 0) };
        add.Click += delegate {
            loading = true;
            // The blank row is added while storing is off. BeginEdit(true) then opens the name
            // cell with its text selected.
            int row = grid.Rows.Add(true, "", "");
            loading = false;
            grid.CurrentCell = grid.Rows[row].Cells[1];
            grid.BeginEdit(true);
        };
        Button remove = new Button { Text = "Remove", AutoSize = true, Margin = new Padding(0) };
        remove.Click += delegate {
            // Cancels a pending edit first, so a half-typed value is not committed into a row
            // being removed.
            if (grid.IsCurrentCellInEditMode)
                grid.CancelEdit();
            // The selection is copied first because removing rows changes SelectedRows while it is
            // being read. With nothing selected, the current row is removed instead.
            List<DataGridViewRow> selected = new List<DataGridViewRow>();
            foreach (DataGridViewRow row in grid.SelectedRows)
                selected.Add(row);
            if (selected.Count == 0 && grid.CurrentRow != null)
                selected.Add(grid.CurrentRow);
            foreach (DataGridViewRow row in selected)
                grid.Rows.Remove(row);
        };
        buttons.Controls.Add(add);
        buttons.Controls.Add(remove);
        panel.Controls.Add(buttons);
        return panel;
    }
}
/// <summary>
/// Describes one renderer switch. An entry found without a metadata record has only its name and
/// the undescribed group set.
/// </summary>
internal class RendererSwitch {
    public string Name = "";
    public string Kind = "";
    public string Default = "";
    public string Values = "";
    public string Tooltip = "";
    public string Group = "";
    /// <summary>
    /// Kind is lower-cased by the metadata parser, so "Flag" in a record also counts.
    /// </summary>
    public bool IsFlag { get { return Kind == "flag"; } }
    public bool Diagnostic { get { return Group == SwitchWalker.DiagnosticsGroup; } }
    public bool Described { get { return Tooltip.Length > 0; } }
}
/// <summary>
/// Finds switch names in the renderer binary and matches each one to its metadata record, if it has
/// one.
/// </summary>
internal static class SwitchWalker {
    public const string RendererFile = @"libs\libSceVideoOut.prx";
    public const string DiagnosticsGroup = "Diagnostics & tracing";
    public const string UndescribedGroup = "Not described in this renderer build";
    const string MetadataPrefix = "RYGTSW1|";

    //  Prefixes of the switch names looked for in the renderer.
    static readonly string[] NamePrefixes = new [] { "WELVAVEL_", "SHADGT_" };

    /// <summary>
    /// Sets the display order of groups. Groups not in this list sort at the Diagnostics position;
    /// see the order function in Walk.
    /// </summary>
    static readonly string[] GroupOrder = new [] { "Shader objects & caches", "Shader compiling", "Native recorder & sync", "Memory & VRAM", "Tessellation", "Frame pacing & present", "Rendering workarounds", "AMD", "NVIDIA", "Runtime", "Diagnostics & tracing", UndescribedGroup };

    //  Switches the launcher sets itself; they are left out of the walk.
    static readonly HashSet<string> LauncherManaged = new HashSet<string>(new [] { "WELVAVEL_LOG_DIRECTORY", "WELVAVEL_NATIVE_INPLACE_RANGES", "WELVAVEL_NATIVE_INPLACE_FROM", "SHADGT_FPS_LOCK", "WELVAVEL_DRIVER_CACHE_MAX_MB", "WELVAVEL_AMD_SINGLE_SAMPLE_BARYCENTRIC", "WELVAVEL_DLSSG_FRAMES", "WELVAVEL_UPSCALE_QUALITY", "WELVAVEL_TEXTURE_LOD_BIAS", "WELVAVEL_DLSS_TEMPORAL_MIP_BIAS", "WELVAVEL_DLSS_TEMPORAL_MIP_EXTRA", "WELVAVEL_NEO", "WELVAVEL_NEO_TV", "WELVAVEL_NEO_EXTRAS" });

    /// <summary>
    /// Reads the whole file and scans it byte by byte. Names and metadata records are gathered in
    /// one pass and then joined by name.
    /// </summary>
    public static List<RendererSwitch> Walk(string path) {
        byte[] data = File.ReadAllBytes(path);
        HashSet<string> found = new HashSet<string>(StringComparer.Ordinal);
        Dictionary<string, RendererSwitch> metadata = new Dictionary<string, RendererSwitch>(StringComparer.Ordinal);

        //  A name is a C string, so it is NUL terminated.
        for (int i = 0; i + 5 < data.Length; i++) {
            // Cheap first-byte test before the full prefix compare; 'R' lets "RYGTSW1|" metadata
            // records through.
            if (data[i] != 'W' && data[i] != 'R' && data[i] != 'S')
                continue;
            //  Only the start of a name counts, not a match inside a longer one.
            if (i > 0 && IsNameByte(data[i - 1]))
                continue;
            // "WELVAVEL" is matched here without the underscore. IsSwitchName later requires the
            // full "WELVAVEL_" prefix.
            if (!StartsWith(data, i, "WELVAVEL") && !StartsWith(data, i, "SHADGT_") && !StartsWith(data, i, MetadataPrefix))
                continue;

            int end = i;
            // A candidate longer than 4096 bytes without a NUL is dropped, as is one that runs to
            // the end of the file.
            while (end < data.Length && data[end] != 0 && end - i < 4096)
                end++;
            if (end >= data.Length || data[end] != 0)
                continue;

            string text = Encoding.UTF8.GetString(data, i, end - i);
            // Jumps to the terminating NUL; the loop's i++ then resumes just past it, so the bytes
            // inside a string are not scanned again.
            i = end;
            if (text.StartsWith(MetadataPrefix, StringComparison.Ordinal)) {
                RendererSwitch parsed = Parse(text.Substring(MetadataPrefix.Length));
                if (parsed != null)
                    metadata[parsed.Name] = parsed;
                continue;
            }
            // Only upper-case identifiers with a known prefix and at least one character after it
            // are kept, e.g. "WELVAVEL_" alone is rejected but "WELVAVEL_X" is kept.
            if (IsSwitchName(text))
                found.Add(text);
        }

        List<RendererSwitch> result = new List<RendererSwitch>();
        // Only names that appear in the binary are listed; metadata records with no matching name
        // string are ignored.
        foreach (string name in found) {
            if (LauncherManaged.Contains(name))
                continue;
            RendererSwitch entry;
            if (!metadata.TryGetValue(name, out entry))
                entry = new RendererSwitch { Name = name, Group = UndescribedGroup };
            result.Add(entry);
        }

        Func<string, int> order = delegate(string group) {
            int index = Array.IndexOf(GroupOrder, group);
            // An unknown group gets index Length - 2, which is Diagnostics' slot (10). It sorts
            // there, ordered against Diagnostics by group name, and ahead of the undescribed group
            // at 11.
            return index >= 0 ? index : GroupOrder.Length - 2;
        };
        return result.OrderBy(delegate(RendererSwitch s) { return order(s.Group); }).ThenBy(delegate(RendererSwitch s) { return s.Group; }, StringComparer.Ordinal).ThenBy(delegate(RendererSwitch s) { return s.Name; }, StringComparer.Ordinal).ToList();
    }

    static bool IsSwitchName(string text) {
        // IsValidName rules out spaces and punctuation, and the case test rules out any lower-case
        // letter.
        if (!CustomEnvironment.IsValidName(text) || text.ToUpperInvariant() != text)
            return false;
        foreach (string prefix in NamePrefixes)
            if (text.Length > prefix.Length && text.StartsWith(prefix, StringComparison.Ordinal))
                return true;
        return false;
    }

    static bool StartsWith(byte[] data, int at, string prefix) {
        // Compares byte by byte against the ASCII prefix; a prefix that would run past the end
        // never matches.
        if (at + prefix.Length > data.Length)
            return false;
        for (int i = 0; i < prefix.Length; i++)
            if (data[at + i] != (byte)prefix[i])
                return false;
        return true;
    }

    static bool IsNameByte(byte b) {
        return (b >= '0' && b <= '9') || (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || b == '_';
    }

    //  The record after the prefix is name|kind|group|default|values|tooltip.
    static RendererSwitch Parse(string text) {
        // The split is limited to 6 parts, so a tooltip may contain '|'. An empty group becomes
        // "Other", which sorts through the unknown-group rule.
        string[] parts = text.Split(new [] { '|' }, 6);
        if (parts.Length < 6 || !CustomEnvironment.IsValidName(parts[0]))
            return null;
        return new RendererSwitch { Name = parts[0], Kind = parts[1].Trim().ToLowerInvariant(), Group = parts[2].Trim().Length > 0 ? parts[2].Trim() : "Other", Default = parts[3].Trim(), Values = parts[4].Trim(), Tooltip = parts[5].Trim() };
    }
}
/// <summary>
/// Grid in which Tab and Shift+Tab move between switch rows, as chosen by IsSwitch, instead of from
/// cell to cell.
/// </summary>
internal sealed class SwitchGrid : DataGridView {
    public Func<DataGridViewRow, bool> IsSwitch;

    /// <summary>
    /// Tab reaches this method while a cell is being edited and ProcessDataGridViewKey otherwise,
    /// so both are overridden. Ctrl or Alt with Tab keeps the default behaviour.
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData) {
        if ((keyData & Keys.KeyCode) == Keys.Tab && (keyData & (Keys.Control | Keys.Alt)) == 0)
            return MoveToSwitch((keyData & Keys.Shift) != 0);
        return base.ProcessDialogKey(keyData);
    }

    protected override bool ProcessDataGridViewKey(KeyEventArgs e) {
        if (e.KeyCode == Keys.Tab && !e.Control && !e.Alt)
            return MoveToSwitch(e.Shift);
        return base.ProcessDataGridViewKey(e);
    }

    bool MoveToSwitch(bool back) {
        int step = back ? -1 : 1;
        // With no current cell, the search starts just outside the rows, so the first step lands
        // on row 0 or on the last row.
        int start = CurrentCell != null ? CurrentCell.RowIndex : (back ? Rows.Count : -1);
        // Example: current row 2 with Shift+Tab checks rows 1, then 0. Hidden rows and rows
        // IsSwitch rejects are skipped, and focus lands on the row's second column.
        for (int i = start + step; i >= 0 && i < Rows.Count; i += step) {
            DataGridViewRow row = Rows[i];
            if (row.Visible && IsSwitch != null && IsSwitch(row)) {
                CurrentCell = row.Cells[1];
                return true;
            }
        }
        // When no further switch row exists, any edit is ended and focus moves to the next or
        // previous control on the form. True is always returned, so the grid never handles Tab
        // itself.
        if (IsCurrentCellInEditMode)
            EndEdit();
        Form form = FindForm();
        if (form != null)
            form.SelectNextControl(this, !back, true, true, true);
        return true;
    }
}
/// <summary>
/// Wraps a typed row comparison as the non-generic IComparer that DataGridView.Sort takes. Each
/// argument is cast to DataGridViewRow.
/// </summary>
internal sealed class RowComparer : System.Collections.IComparer {
    readonly Comparison<DataGridViewRow> compare;
    public RowComparer(Comparison<DataGridViewRow> compare) { this.compare = compare; }
    public int Compare(object a, object b) { return compare((DataGridViewRow)a, (DataGridViewRow)b); }
}
}
