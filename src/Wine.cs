/*
 * Tells whether the program runs under Wine by looking up wine_get_version in the ntdll module
 * already loaded in the process, without calling that export.
 */
using System;
using System.Runtime.InteropServices;

namespace WelvaVel {
internal static class Wine {
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	static extern IntPtr GetModuleHandle(string name);
	[DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
	static extern IntPtr GetProcAddress(IntPtr module, string name);

	/// <summary>True under Wine: its ntdll exports wine_get_version.</summary>
	public static bool Detected {
		get {
			IntPtr ntdll = GetModuleHandle("ntdll.dll");
			// A zero ntdll handle short-circuits, so GetProcAddress is only called with a module
			// that was found.
			return ntdll != IntPtr.Zero && GetProcAddress(ntdll, "wine_get_version") != IntPtr.Zero;
		}
	}
}
}
