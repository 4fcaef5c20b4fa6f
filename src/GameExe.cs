/*
 * Makes a game executable launch as a Windows GUI program. It patches the PE subsystem field in
 * place and, except under Wine, embeds an icon group built from a PNG. Prepare applies the same
 * checks as IsPrepared, so calling it on a prepared file writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace WelvaVel {
internal static class GameExe {
	// Rebuild the icon resource from the game's PNG icon. Each size is stored as PNG.
	const int RtIcon = 3, RtGroupIcon = 14;
	const ushort GuiSubsystem = 2;

	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern IntPtr BeginUpdateResource(string file, bool deleteExisting);
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool UpdateResource(IntPtr update, IntPtr type, IntPtr name, ushort language, byte[] data, uint size);
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool EndUpdateResource(IntPtr update, bool discard);
	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);
	[DllImport("kernel32.dll")]
	static extern IntPtr FindResource(IntPtr module, IntPtr name, IntPtr type);
	[DllImport("kernel32.dll")]
	static extern bool FreeLibrary(IntPtr module);

	/// <summary>
	/// Under Wine only the subsystem decides; elsewhere group icon ID 1 must also exist.
	/// </summary>
	public static bool IsPrepared(string exe) {
		return (Wine.Detected || HasIcon(exe)) && ReadSubsystem(exe) == GuiSubsystem;
	}

	/// <summary>
	/// With no icon path, icon0.png under app0/sce_sys beside the executable is used; if that PNG
	/// is missing the icon step is skipped and only the subsystem is set.
	/// </summary>
	public static void Prepare(string exe, string iconPath = null) {
		if (iconPath == null) iconPath = Path.Combine(Path.GetDirectoryName(exe), "app0", "sce_sys", "icon0.png");
		if (!Wine.Detected && File.Exists(iconPath) && !HasIcon(exe)) ApplyIcon(exe, iconPath);
		if (ReadSubsystem(exe) != GuiSubsystem) WriteSubsystem(exe, GuiSubsystem);
	}

	/// <summary>
	/// e_lfanew at 0x3c holds the file offset of the PE signature, and 68 is the subsystem offset
	/// in both PE32 and PE32+ optional headers. Example: e_lfanew 0x80 gives 0x80 + 92 = 0xDC.
	/// </summary>
	static long SubsystemOffset(BinaryReader reader) {
		reader.BaseStream.Position = 0x3c;
		long peHeader = reader.ReadInt32();
		// PE signature + COFF header + offset of the subsystem inside the optional header
		return peHeader + 4 + 20 + 68;
	}

	static ushort ReadSubsystem(string exe) {
		using (var reader = new BinaryReader(File.OpenRead(exe))) {
			reader.BaseStream.Position = SubsystemOffset(reader);
			return reader.ReadUInt16();
		}
	}

	static void WriteSubsystem(string exe, ushort subsystem) {
		// The file is opened without truncation, so only the two subsystem bytes change.
		using (var stream = new FileStream(exe, FileMode.Open, FileAccess.ReadWrite)) {
			long offset = SubsystemOffset(new BinaryReader(stream));
			stream.Position = offset;
			stream.Write(BitConverter.GetBytes(subsystem), 0, 2);
		}
	}

	/// <summary>
	/// The file is loaded as a resource image only, so none of its code runs, and a load failure
	/// counts as no icon. Only group ID 1 is checked, which is the ID ApplyIcon writes.
	/// </summary>
	static bool HasIcon(string exe) {
		IntPtr module = LoadLibraryEx(exe, IntPtr.Zero, 0x22); // LOAD_LIBRARY_AS_DATAFILE | LOAD_LIBRARY_AS_IMAGE_RESOURCE
		if (module == IntPtr.Zero) return false;
		try {
			return FindResource(module, (IntPtr)1, (IntPtr)RtGroupIcon) != IntPtr.Zero;
		} finally {
			FreeLibrary(module);
		}
	}

	static void ApplyIcon(string exe, string iconPath) {
		byte[] iconDir;
		using (var image = Image.FromFile(iconPath)) {
			using (var icoMemory = new MemoryStream()) {
				using (var writer = new BinaryWriter(icoMemory)) {
					// All sizes are encoded before the directory is written, because each entry
					// needs its PNG's length.
					int[] sizes = new int[] { 16, 24, 32, 48, 64, 128, 256 };
					var pngs = new List<byte[]>();
					foreach (int s in sizes) {
						using (var bm = new Bitmap(image, s, s)) {
							using (var bm_memory = new MemoryStream()) {
								bm.Save(bm_memory, ImageFormat.Png);
								pngs.Add(bm_memory.ToArray());
							}
						}
					}
					writer.Write((ushort)0);
					writer.Write((ushort)1);
					writer.Write((ushort)sizes.Length);
					// Image data starts after the 6-byte header and the 16-byte entries: 6 + 7 ×
					// 16 = 118 for the first PNG.
					int pngOffset = 6 + sizes.Length * 16;
					for (int i = 0; i < sizes.Length; i++) {
						// ICO stores 256 as 0 because the width and height bytes cannot hold it.
						writer.Write((byte)(sizes[i] == 256 ? 0 : sizes[i]));
						writer.Write((byte)(sizes[i] == 256 ? 0 : sizes[i]));
						writer.Write((ushort)0);
						writer.Write((ushort)1);
						writer.Write((ushort)32);
						writer.Write(pngs[i].Length);
						writer.Write(pngOffset);
						pngOffset += pngs[i].Length;
					}
					foreach (byte[] p in pngs) writer.Write(p);
					iconDir = icoMemory.ToArray();
				}
			}
		}

		// The in-memory .ico is then read back: each image becomes an RT_ICON resource with an ID
		// counting from 1, and the directory becomes the RT_GROUP_ICON.
		int count = BitConverter.ToUInt16(iconDir, 4);
		IntPtr update = BeginUpdateResource(exe, false);
		if (update == IntPtr.Zero) throw new Exception("Could not open " + exe + " (error " + Marshal.GetLastWin32Error() + ").");
		bool written = false;
		try {
			var group = new MemoryStream();
			var groupWriter = new BinaryWriter(group);
			groupWriter.Write((ushort)0);
			groupWriter.Write((ushort)1);
			groupWriter.Write((ushort)count);
			for (int i = 0; i < count; i++) {
				int entryOffset = 6 + 16 * i;
				int size = BitConverter.ToInt32(iconDir, entryOffset + 8);
				int dataOffset = BitConverter.ToInt32(iconDir, entryOffset + 12);
				byte[] data = new byte[size];
				Array.Copy(iconDir, dataOffset, data, 0, size);
				if (!UpdateResource(update, (IntPtr)RtIcon, (IntPtr)(i + 1), 0, data, (uint)size))
					throw new Exception("Could not add the icon (error " + Marshal.GetLastWin32Error() + ").");
				// Each group entry keeps the first 12 bytes of the ICO entry and swaps the 4-byte
				// file offset for the 2-byte icon ID.
				groupWriter.Write(iconDir, entryOffset, 12);
				groupWriter.Write((ushort)(i + 1));
			}
			byte[] groupData = group.ToArray();
			if (!UpdateResource(update, (IntPtr)RtGroupIcon, (IntPtr)1, 0, groupData, (uint)groupData.Length))
				throw new Exception("Could not add the icon group (error " + Marshal.GetLastWin32Error() + ").");
			written = true;
		} finally {
			// Changes are committed only if every resource was added. A failed commit throws,
			// while a failed discard is ignored so the earlier exception surfaces.
			if (!EndUpdateResource(update, !written) && written) throw new Exception("Could not write the icon into " + exe + " (error " + Marshal.GetLastWin32Error() + ").");
		}
	}
}
}
