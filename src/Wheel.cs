/*
 * Keeps a racing wheel's action-to-input mapping and its force feedback values, reading both ini
 * files once at construction and writing them back on Save. A child probe process prints device
 * and state lines on standard output, and OnProbeLine parses them under Gate into a device table
 * that Primary, Live, RawInput and detection read. Detection works in two steps: StartDetect
 * snapshots every device's axes, buttons and hat as a baseline, then repeated StepDetect calls
 * compare the current state with it. The first large axis move, newly pressed button or new hat
 * direction is assigned to the row being detected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WelvaVel
{
  // Racing wheel mapping and force feedback settings.
  //
  //   ryty-input.ini       action = JOYAXIS:n | JOYBUTTON:n | JOYHAT:UP ... with an optional :INVERT on an
  //                        analog axis and a trailing @ <device> when the source is not the primary device.
  //   ryty-wheel.ini       rotation (90..2880), ffbgain (0..200), ffbinvert, ffbdamping (0..100),
  //                        ffbdetail (0..200), padiswheel and present.
  internal class Wheel
  {
    /// <summary>
    /// One input device reported by the probe, keyed by Instance; Axes hold raw values that Live
    /// maps from the -32768..32767 range, and Hats[0] is a bit set built from HatBit directions.
    /// </summary>
    public class Device
    {
      public int    Instance;
      public string Name;
      public bool   IsWheel;
      /// <summary>
      /// Empty arrays and sets rather than null, so Live, RawInput and detection can read lengths
      /// before the first state line for the device arrives.
      /// </summary>
      public int[]  Axes    = new int[0];
      public HashSet<int> Buttons = new HashSet<int>();
      public int[]  Hats    = new int[0];
    }

    /// <summary>
    /// One game action and its current mapping; Source and DeviceName are filled by Load or by
    /// detection and written back by Save.
    /// </summary>
    public class Row
    {
      public string Action;
      public string Label;
      public bool   Analog;
      public string Source;          // "JOYAXIS:0" | "JOYBUTTON:1" | "JOYHAT:UP" | null = not mapped
      public string DeviceName;      // null = the primary device
      /// <summary>
      /// Only analog rows use this: Live flips their value and Save writes :INVERT for them alone.
      /// </summary>
      public bool   Invert;
    }

    /// <summary>
    /// The order here is the order Save writes the mapping lines; Load matches action names against
    /// Action ignoring case.
    /// </summary>
    public readonly Row[] Rows = new Row[] {
      new Row { Action = "Steering",  Label = "Steering",         Analog = true  },
      new Row { Action = "Throttle",  Label = "Throttle pedal",   Analog = true  },
      new Row { Action = "Brake",     Label = "Brake pedal",      Analog = true  },
      new Row { Action = "Clutch",    Label = "Clutch pedal",     Analog = true  },
      new Row { Action = "R1",        Label = "Shift up (right paddle, R1)" },
      new Row { Action = "L1",        Label = "Shift down (left paddle, L1)" },
      new Row { Action = "Cross",     Label = "Cross (confirm)" },
      new Row { Action = "Circle",    Label = "Circle (back)"   },
      new Row { Action = "Square",    Label = "Square"          },
      new Row { Action = "Triangle",  Label = "Triangle"        },
      new Row { Action = "Options",   Label = "Options (pause)" },
      new Row { Action = "Up",        Label = "D-pad up"        },
      new Row { Action = "Down",      Label = "D-pad down"      },
      new Row { Action = "Left",      Label = "D-pad left"      },
      new Row { Action = "Right",     Label = "D-pad right"     },
      new Row { Action = "L2",        Label = "L2"              },
      new Row { Action = "R2",        Label = "R2"              },
      new Row { Action = "L3",        Label = "L3"              },
      new Row { Action = "R3",        Label = "R3"              },
      new Row { Action = "TouchLeft", Label = "Touchpad (left)" }
    };

    public int Rotation = 900;
    public int Gain     = 100;
    public int Damping  = 10;

    /// <summary>
    /// PresentNames and PresentIds are parallel by index, and Present is the index into both.
    /// </summary>
    public static readonly string[] PresentNames = { "Fanatec direct drive (recommended)", "Logitech G29" };
    private static readonly string[] PresentIds  = { "0eb7:0e05", "046d:c24f" };
    public  int Detail = 0;      // 0..200
    /// <summary>
    /// Index into PresentIds; Load only sets it from a known id and Save clamps it into range.
    /// </summary>
    public  int Present;
    public  bool InvertForces;
    public  bool PadIsWheel;

    private readonly string inputPath;
    private readonly string wheelPath;
    private readonly string probePath;

    /// <summary>
    /// deviceOrder keeps the order the device lines arrived in, which decides Primary, Resolve and
    /// the order of Devices and RawInput.
    /// </summary>
    private readonly Dictionary<int, Device> devices = new Dictionary<int, Device>();
    private readonly List<int> deviceOrder = new List<int>();
    /// <summary>
    /// The probe's output handler runs on another thread, so the device table and detection state
    /// are changed under this lock.
    /// </summary>
    public  readonly object Gate = new object();
    public  string Status = "";
    private Process probe;

    /// <summary>
    /// Set by StartDetect and cleared by Assign, CancelDetect, StopProbe or the StepDetect timeout;
    /// the three base tables are that detection's baseline, keyed by device instance.
    /// </summary>
    private Row detecting;
    private Dictionary<int, int[]> baseAxes;
    private Dictionary<int, HashSet<int>> baseButtons;
    private Dictionary<int, int[]> baseHats;
    private DateTime detectUntil;

    public Wheel(string root)
    {
      inputPath = Path.Combine(root, "ryty-input.ini");
      wheelPath = Path.Combine(root, "ryty-wheel.ini");
      probePath = Path.Combine(root, "tools", "ryty-wheel-probe.exe");
      // Falls back to a copy beside the ini files; if neither exists, StartProbe reports it and
      // does nothing.
      if (!File.Exists(probePath)) probePath = Path.Combine(root, "ryty-wheel-probe.exe");
      // Runs after the paths are set, so fields hold the saved values as soon as the object
      // exists.
      Load();
    }

    public Row RowOf(string action)
    {
      // Exact, case-sensitive match; returns null for an unknown action.
      return Rows.FirstOrDefault(r => r.Action == action);
    }

    // -------- the probe process --------

    public bool Probing => probe != null;

    public void StartProbe()
    {
      // Only one probe at a time, so a second call while probing is a no-op.
      if (probe != null) return;
      if (!File.Exists(probePath)) { Status = "tools\\ryty-wheel-probe.exe is missing, so the wheel cannot be detected here. You can still edit ryty-input.ini by hand."; return; }
      try
      {
        // The current process id is the probe's only argument.
        var start = new ProcessStartInfo(probePath, Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)) {
          UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        probe = new Process { StartInfo = start };
        // The handler is attached before Start and reading begins; a null Data marks the end of
        // the stream.
        probe.OutputDataReceived += (sender, e) => { if (e.Data != null) OnProbeLine(e.Data); };
        probe.Start();
        probe.BeginOutputReadLine();
        Status = "Looking for wheels...";
      }
      catch (Exception ex)
      {
        // Reset so Probing reads false and a later StartProbe can try again.
        probe = null;
        Status = "Could not start the wheel probe: " + ex.Message;
        return;
      }
    }

    public void StopProbe()
    {
      // Kill can still throw if the process exits right after the HasExited check; that is ignored
      // and the handle is disposed anyway.
      try { if (probe != null && !probe.HasExited) probe.Kill(); } catch {}
      if (probe != null) probe.Dispose();
      probe = null;
      // Devices from the stopped probe are dropped and any running detection ends with them.
      lock (Gate) { devices.Clear(); deviceOrder.Clear(); detecting = null; }
    }

    private void OnProbeLine(string line)
    {
      // At most nine fields, so the device name, the last field of a device line, may contain
      // spaces.
      var parts = line.Split(new[] { ' ' }, 9);
      lock (Gate)
      {
        // A "devices" line starts a fresh listing, so the following device lines rebuild the
        // table.
        if (parts[0] == "devices") { devices.Clear(); deviceOrder.Clear(); return; }
        if (parts[0] == "device" && parts.Length >= 9)
        {
          // Of a device line only field 1 (instance), field 4 ("1" for a wheel) and field 8 (name)
          // are used.
          var d = new Device { Instance = int.Parse(parts[1], CultureInfo.InvariantCulture),
                               IsWheel  = parts[4] == "1",
                               Name     = parts[8] };
          devices[d.Instance] = d;
          deviceOrder.Add(d.Instance);
          return;
        }
        // A state line is "state instance axes buttons hats", each list comma-separated or "-"
        // when empty; state for an instance not listed is ignored.
        if (parts[0] != "state" || parts.Length < 5) return;
        Device dev;
        if (!devices.TryGetValue(int.Parse(parts[1], CultureInfo.InvariantCulture), out dev)) return;
        // Each list is replaced whole, so Buttons holds exactly the buttons pressed in the latest
        // state line.
        dev.Axes    = parts[2] == "-" ? new int[0] : parts[2].Split(',').Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        dev.Buttons = parts[3] == "-" ? new HashSet<int>() : new HashSet<int>(parts[3].Split(',').Select(v => int.Parse(v, CultureInfo.InvariantCulture)));
        dev.Hats    = parts[4] == "-" ? new int[0] : parts[4].Split(',').Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
      }
    }

    public List<Device> Devices
    {
      get
      {
        // A new list in arrival order, so callers can keep it while the probe keeps updating.
        return deviceOrder.Select(id => devices[id]).ToList();
      }
    }

    /// <summary>
    /// Picks the first device flagged as a wheel, else the first with at least one axis, else null;
    /// with a pad listed before a wheel, the wheel still wins.
    /// </summary>
    public Device Primary()
    {
      foreach (var id in deviceOrder) if (devices[id].IsWheel) return devices[id];
      foreach (var id in deviceOrder) if (devices[id].Axes.Length > 0) return devices[id];
      return null;
    }

    /// <summary>
    /// DeviceName matches as a case-insensitive substring of a device name, and the first device in
    /// arrival order wins.
    /// </summary>
    private Device Resolve(Row row)
    {
      if (row.DeviceName == null) return Primary();
      var wanted = row.DeviceName.ToLowerInvariant();
      foreach (var id in deviceOrder)
        if (devices[id].Name.ToLowerInvariant().Contains(wanted)) return devices[id];
      return null;
    }

    /// <summary>
    /// Current value of a mapped row on a 0..1000 scale, and 0 when unmapped or when its device is
    /// not found.
    /// </summary>
    public int Live(Row row)
    {
      int value = 0;
      var device = row.Source != null ? Resolve(row) : null;
      if (device != null)
      {
        var bits = row.Source.Split(':');
        int n;
        if (bits[0] == "JOYAXIS" && int.TryParse(bits[1], out n) && n < device.Axes.Length)
        {
          // Maps the axis range onto 0..1000: -32768 gives 0, 0 gives 32768000 / 65535 = 500, and
          // 32767 gives 1000.
          value = (device.Axes[n] + 32768) * 1000 / 65535;
          if (row.Invert) value = 1000 - value;
        }
        else if (bits[0] == "JOYBUTTON" && int.TryParse(bits[1], out n))
          value = device.Buttons.Contains(n) ? 1000 : 0;
        else if (bits[0] == "JOYHAT" && device.Hats.Length > 0)
          value = (device.Hats[0] & HatBit(bits[1])) != 0 ? 1000 : 0;
      }
      // Keeps the result in 0..1000 whatever the branch produced.
      return Math.Max(0, Math.Min(1000, value));
    }

    // One line per device.
    public string RawInput()
    {
      return string.Join(Environment.NewLine, deviceOrder.Select(id => {
        var d = devices[id];
        // Axes are shown as percent of 32768, so 16384 reads 50% and -32768 reads -100%; the hat
        // appears only when it is not centred.
        return d.Name + ": axes " + string.Join(" ", d.Axes.Select((v, i) => i + ":" + (v * 100 / 32768).ToString(CultureInfo.InvariantCulture) + "%"))
             + "   buttons " + (d.Buttons.Count == 0 ? "none" : string.Join(",", d.Buttons.OrderBy(b => b)))
             + (d.Hats.Length > 0 && d.Hats[0] != 0 ? "   hat " + d.Hats[0] : "");
      }).ToArray());
    }

    // -------- detection --------

    public Row  Detecting   => detecting;
    /// <summary>
    /// Rounds up, so 0.2 s left shows as 1; 0 when nothing is being detected.
    /// </summary>
    public int  SecondsLeft => detecting != null ? Math.Max(0, (int)Math.Ceiling((detectUntil - DateTime.Now).TotalSeconds)) : 0;

    public void StartDetect(Row row)
    {
      lock (Gate)
      {
        // Detection needs at least one device to take a baseline from.
        if (deviceOrder.Count == 0) { Status = "No wheel found yet."; return; }
        detecting = row;
        // Copies of each device's current state, so whatever is already held or moved at the start
        // is not mistaken for the user's input.
        baseAxes    = deviceOrder.ToDictionary(id => id, id => (int[])devices[id].Axes.Clone());
        baseButtons = deviceOrder.ToDictionary(id => id, id => new HashSet<int>(devices[id].Buttons));
        baseHats    = deviceOrder.ToDictionary(id => id, id => (int[])devices[id].Hats.Clone());
        // StepDetect gives up once this ten-second window has passed.
        detectUntil = DateTime.Now.AddSeconds(10);
        Status = row.Analog
          ? "Now " + (row.Action == "Steering" ? "turn the wheel well to the right" : "press the " + row.Label.ToLowerInvariant() + " all the way") + "."
          : "Now press the button for " + row.Label + ".";
      }
    }

    public void CancelDetect()
    {
      lock (Gate) { if (detecting == null) return; detecting = null; Status = ""; }
    }

    public bool StepDetect()   // returns true once detection has ended
    {
      // Meant to be polled repeatedly; returns false both while still waiting and when no
      // detection is running.
      if (detecting == null) return false;
      if (DateTime.Now > detectUntil) { Status = "Nothing detected for " + detecting.Label + "."; detecting = null; return true; }
      foreach (var id in deviceOrder)
      {
        var device = devices[id];
        int[] baseAxis;
        // A device that appeared after StartDetect has no baseline and is skipped.
        if (!baseAxes.TryGetValue(id, out baseAxis)) continue;
        if (detecting.Analog)
        {
          for (int i = 0; i < Math.Min(baseAxis.Length, device.Axes.Length); i++)
          {
            int delta = device.Axes[i] - baseAxis[i];
            // An axis must move at least 20000 raw units from its baseline. The row is kept before
            // Assign, which clears detecting and resets Invert, so steering turned the wrong way
            // (e.g. baseline 0, now -25000, delta -25000) can still get Invert set.
            if (Math.Abs(delta) >= 20000) { var row = detecting; Assign(device, "JOYAXIS:" + i); if (row.Action == "Steering" && delta < 0) row.Invert = true; return true; }
          }
        }
        else
        {
          // Only buttons not pressed at the baseline count, so a button held since StartDetect is
          // never picked.
          foreach (var b in device.Buttons)
            if (!baseButtons[id].Contains(b)) { Assign(device, "JOYBUTTON:" + b); return true; }
          var baseHat = baseHats[id];
          // Only the first hat is examined. newBits are directions set now but not at the
          // baseline: baseline 1 (UP) and now 3 give 2, which is RIGHT.
          for (int i = 0; i < Math.Min(1, device.Hats.Length); i++)
          {
            int newBits = device.Hats[i] & ~(i < baseHat.Length ? baseHat[i] : 0);
            foreach (var dir in new[] { "UP", "RIGHT", "DOWN", "LEFT" })
              if ((newBits & HatBit(dir)) != 0) { Assign(device, "JOYHAT:" + dir); return true; }
          }
        }
      }
      return false;
    }

    private void Assign(Device device, string source)
    {
      // detecting is cleared first so StepDetect and SecondsLeft stop at once.
      var row = detecting; detecting = null;
      row.Source = source;
      var primary = Primary();
      // A mapping on the primary device stores no name, so it follows whichever device is primary
      // later; any other device is stored by its full name for Resolve to match.
      row.DeviceName = (primary != null && primary.Instance == device.Instance) ? null : device.Name;
      if (row.Analog) row.Invert = false;
      Status = row.Label + ": " + Describe(row) + ".";
    }

    private static int HatBit(string direction)
    {
      // Case-insensitive; an unknown direction gives 0, so Live reads such a hat mapping as 0.
      switch (direction.ToUpperInvariant())
      {
        case "UP": return 1;
        case "RIGHT": return 2;
        case "DOWN": return 4;
        case "LEFT": return 8;
      }
      return 0;
    }

    public static string Describe(Row row)
    {
      // "JOYAXIS:2" on the primary device reads "Axis 2"; with a DeviceName the text gets " on "
      // plus that name.
      if (row.Source == null) return "(not mapped)";
      string text = Short(row);
      if (row.DeviceName != null) text += " on " + row.DeviceName;
      return text;
    }

    public static string Short(Row row)
    {
      if (row.Source == null) return "None";
      var bits = row.Source.Split(':');
      if (bits[0] == "JOYAXIS")   return "Axis " + bits[1];
      if (bits[0] == "JOYBUTTON") return "Button " + bits[1];
      // Any source that is not an axis or button is shown as a hat.
      return "Hat " + bits[1].ToLowerInvariant();
    }

    // -------- reading and writing the two ini files --------

    // "ACTION = rest" of a config line, with the comment cut off.
    internal static string ActionOf(string line, out string source)
    {
      source = null;
      string text = line;
      // Everything from the first # or ; on is dropped, so "Cross = JOYBUTTON:1 # x" gives action
      // "Cross" and source "JOYBUTTON:1".
      int hash = text.IndexOfAny(new[] { '#', ';' });
      if (hash >= 0) text = text.Substring(0, hash);
      int eq = text.IndexOf('=');
      // No '=' or an empty key yields null, and callers skip the line.
      if (eq <= 0) return null;
      source = text.Substring(eq + 1).Trim();
      return text.Substring(0, eq).Trim();
    }

    private static bool IsJoystickSource(string source)
    {
      if (source == null) return false;
      string u = source.ToUpperInvariant();
      // Case-insensitive; lines with other kinds of source are left to the game and survive Save
      // unchanged.
      return u.StartsWith("JOYAXIS:") || u.StartsWith("JOYBUTTON:") || u.StartsWith("JOYHAT:");
    }

    private void Load()
    {
      string source;
      if (File.Exists(inputPath))
        foreach (var line in File.ReadAllLines(inputPath))
        {
          string action = ActionOf(line, out source);
          if (action == null || !IsJoystickSource(source)) continue;
          var row = Rows.FirstOrDefault(r => string.Equals(r.Action, action, StringComparison.OrdinalIgnoreCase));
          if (row == null || row.Source != null) continue;   // the first mapping per action is the one that counts
          string device = null;
          int at = source.IndexOf('@');
          // "Brake = JOYAXIS:2:INVERT @ Pedals" gives device "Pedals", source "JOYAXIS:2" and
          // Invert true.
          if (at >= 0) { device = source.Substring(at + 1).Trim(); source = source.Substring(0, at).Trim(); }
          var bits = source.Split(':');
          // Stored in upper case so Live and Short can compare exact upper-case prefixes and hat
          // names.
          row.Source     = bits[0].Trim().ToUpperInvariant() + ":" + bits[1].Trim().ToUpperInvariant();
          row.Invert     = bits.Length > 2 && bits[2].Trim().ToUpperInvariant() == "INVERT";
          row.DeviceName = device;
        }
      var settings = ReadWheelSettings();
      string text; int v;
      // Out-of-range values are clamped rather than rejected, so rotation = 5000 becomes 2880;
      // unreadable numbers leave the defaults.
      if (settings.TryGetValue("rotation", out text) && int.TryParse(text, out v))  Rotation = Math.Max(90, Math.Min(2880, v));
      if (settings.TryGetValue("ffbgain", out text) && int.TryParse(text, out v))   Gain     = Math.Max(0, Math.Min(200, v));
      if (settings.TryGetValue("ffbinvert", out text))                              InvertForces = text == "1";
      if (settings.TryGetValue("ffbdamping", out text) && int.TryParse(text, out v)) Damping = Math.Max(0, Math.Min(100, v));
      if (settings.TryGetValue("ffbdetail", out text) && int.TryParse(text, out v))  Detail  = Math.Max(0, Math.Min(200, v));
      if (settings.TryGetValue("padiswheel", out text))                              PadIsWheel = text == "1";
      if (settings.TryGetValue("present", out text))
      {
        // An unknown present id leaves Present unchanged, apart from the prefix fallback to index
        // 0.
        int p = Array.FindIndex(PresentIds, id => string.Equals(id, text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (p < 0 && text.Trim().StartsWith("0eb7", StringComparison.OrdinalIgnoreCase)) p = 0;
        if (p >= 0) Present = p;
      }
    }

    private Dictionary<string, string> ReadWheelSettings()
    {
      var r = new Dictionary<string, string>();
      if (!File.Exists(wheelPath)) return r;
      foreach (var line in File.ReadAllLines(wheelPath))
      {
        string v;
        string key = ActionOf(line, out v);
        // Keys are lower-cased, so Load's lookups match any case, and a later duplicate key
        // overrides an earlier one.
        if (key != null) r[key.ToLowerInvariant()] = v;
      }
      return r;
    }

    public void Save()
    {
      // Strip the old joystick lines and append the current ones below a marker comment.
      var keep = new List<string>();
      if (File.Exists(inputPath))
        foreach (var line in File.ReadAllLines(inputPath))
        {
          string source;
          string action = ActionOf(line, out source);
          // A joystick line only commented out has no action after ActionOf and is kept; the old
          // marker is removed so it does not pile up.
          if (IsJoystickSource(source) || line.Trim() == "# Racing wheel (written by the WelvaVel launcher)") continue;
          keep.Add(line);
        }
      while (keep.Count > 0 && keep[keep.Count - 1].Trim().Length == 0) keep.RemoveAt(keep.Count - 1);
      if (keep.Count > 0) keep.Add("");
      keep.Add("# Racing wheel (written by the WelvaVel launcher)");
      foreach (var row in Rows)
        if (row.Source != null)
        {
          string line = row.Action + " = " + row.Source;
          // Invert is written for analog rows only, matching how Live uses it.
          if (row.Analog && row.Invert) line += ":INVERT";
          if (row.DeviceName != null) line += " @ " + row.DeviceName;
          keep.Add(line);
        }
      // UTF-8 without a byte order mark.
      File.WriteAllLines(inputPath, keep, new UTF8Encoding(false));

      // ryty-wheel.ini is merged rather than rewritten: the keys not owned here are left exactly as they are.
      var owned = new Dictionary<string, string> {
        { "Rotation",   Rotation.ToString(CultureInfo.InvariantCulture) },
        { "FfbGain",    Gain.ToString(CultureInfo.InvariantCulture) },
        { "FfbInvert",  InvertForces ? "1" : "0" },
        { "FfbDamping", Damping.ToString(CultureInfo.InvariantCulture) },
        { "FfbDetail",  Detail.ToString(CultureInfo.InvariantCulture) },
        { "PadIsWheel", PadIsWheel ? "1" : "0" },
        { "Present",    PresentIds[Math.Max(0, Math.Min(PresentIds.Length - 1, Present))] }
      };
      // A missing file is created with a header comment followed by every owned key.
      var lines = File.Exists(wheelPath) ? File.ReadAllLines(wheelPath).ToList()
                                         : new List<string> { "# Racing wheel settings for WelvaVel (also editable in the launcher)." };
      var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      for (int i = 0; i < lines.Count; i++)
      {
        string value;
        string key = ActionOf(lines[i], out value);
        if (key == null) continue;
        // An owned key already in the file is rewritten in place, in its canonical case and with
        // the current value; every duplicate is rewritten, and any trailing comment on that line
        // is dropped.
        string matching = owned.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        if (matching != null) { lines[i] = matching + " = " + owned[matching]; written.Add(matching); }
      }
      // Owned keys that were not in the file are appended at the end.
      foreach (var pair in owned)
        if (!written.Contains(pair.Key)) lines.Add(pair.Key + " = " + pair.Value);
      File.WriteAllLines(wheelPath, lines, new UTF8Encoding(false));
    }
  }
}
