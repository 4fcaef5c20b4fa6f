/*
 * Loads and saves launcher settings as key=value lines, and mirrors the game, update and log level
 * into WelvaVel.ini in the same folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace WelvaVel {
internal class Settings {
	public string Game = "";
	public string Update = "";
	public string Modules = "";
	public string Fonts = "";
	public string StdoutLevel = "Warning";
	public bool ShowAdvanced;
	public List<EnvVar> Env = new List<EnvVar>();

	readonly string path;

	/// <summary>
	/// A missing file keeps the defaults. Lines without '=' and unknown keys are skipped, keys
	/// match case-sensitively after trimming, and a repeated key keeps its last value. Each env
	/// line adds an entry unless Parse returns null. show_advanced is true only for 1 or a
	/// case-insensitive true.
	/// </summary>
	public Settings(string path) {
		this.path = path;
		if (!File.Exists(path)) return;
		foreach (string line in File.ReadAllLines(path)) {
			int i = line.IndexOf('=');
			if (i < 0) continue;
			string key = line.Substring(0, i).Trim();
			if (key == "env") {
				EnvVar custom = CustomEnvironment.Parse(line.Substring(i + 1));
				if (custom != null) Env.Add(custom);
			} else {
				string value = line.Substring(i + 1).Trim();
				if (key == "game") Game = value;
				else if (key == "update") Update = value;
				else if (key == "modules") Modules = value;
				else if (key == "fonts") Fonts = value;
				else if (key == "stdout_level") StdoutLevel = LogFiles.Levels[LogFiles.LevelIndex(value)];
				else if (key == "show_advanced") ShowAdvanced = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
			}
		}
	}

	/// <summary>
	/// Rewrites the whole file from the fields, so lines skipped on load are lost.
	/// </summary>
	public void Save() {
		var lines = new List<string>();
		lines.Add("game=" + Game);
		lines.Add("update=" + Update);
		lines.Add("modules=" + Modules);
		lines.Add("fonts=" + Fonts);
		lines.Add("stdout_level=" + StdoutLevel);
		lines.Add("show_advanced=" + (ShowAdvanced ? "1" : "0"));
		foreach (EnvVar custom in Env) lines.Add("env=" + CustomEnvironment.Format(custom));
		File.WriteAllLines(path, lines);
		string ini = Path.Combine(Path.GetDirectoryName(path), "WelvaVel.ini");
		// In the ini file only the three mirrored keys are replaced and moved to the end; they are
		// matched case-insensitively after leading whitespace, and other lines stay.
		if (!string.Equals(ini, path, StringComparison.OrdinalIgnoreCase)) {
			var existing = File.Exists(ini) ? File.ReadAllLines(ini).ToList() : new List<string>();
			existing.RemoveAll(line => {
				string t = line.TrimStart();
				return t.StartsWith("stdout_level=", StringComparison.OrdinalIgnoreCase) || t.StartsWith("game=", StringComparison.OrdinalIgnoreCase)
					|| t.StartsWith("update=", StringComparison.OrdinalIgnoreCase);
			});
			existing.Add("stdout_level=" + StdoutLevel);
			existing.Add("game=" + Game);
			existing.Add("update=" + Update);
			File.WriteAllLines(ini, existing);
		}
	}
}
}
