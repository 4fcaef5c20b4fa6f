#!/usr/bin/env python3
"""Stand-in for a player's own decrypted game dump and firmware files, the inputs of Set up:
a few kilobytes laid out as the Game page expects them.

  dump.py FOLDER              writes FOLDER/game (eboot.bin, sce_sys, sce_module, cpk),
                              FOLDER/update (a newer eboot.bin), FOLDER/modules (the firmware
                              modules, one optional among them) and FOLDER/fonts
  dump.py --spoil KIND FILE   spoils one file: not-self, truncated or encrypted

Executables and modules are SELF files: a 32-byte header (magic 4F 15 3D 1D, the ELF's size at
16, the entry count at 24), one 32-byte entry a segment (flags with 0x800 and the segment's index
from bit 20, offset, size, size), the ELF header with its program headers, then the segments.
Modules carry a PT_SCE_RELRO segment besides their PT_LOAD one.
"""
import os
import struct
import sys
import zlib

PT_LOAD, PT_SCE_RELRO = 1, 0x61000010
FIRMWARE = ["libSceFont", "libSceFontFt", "libSceFreeTypeOt", "libSceJson2", "libSceNgs2", "libSceJpegDec"]


def self_file(name, module):
    """A SELF whose ELF has a code segment (and a RELRO one for a module) holding the name."""
    segments = [(PT_LOAD, 5, ("code of " + name).encode().ljust(48, b"\0"))]
    if module:
        segments.append((PT_SCE_RELRO, 4, ("relro of " + name).encode().ljust(32, b"\0")))
    phdrs, offset = b"", 0x100
    for kind, flags, data in segments:
        phdrs += struct.pack("<IIQQQQQQ", kind, flags, offset, 0x400000 + offset, 0, len(data), len(data), 16)
        offset += len(data)
    header = b"\x7fELF\x02\x01\x01\x09" + bytes(8) + struct.pack(
        "<HHIQQQIHHHHHH", 0xFE18 if module else 0xFE10, 0x3E, 1, 0x400100, 64, 0, 0, 64, 56, len(segments), 0, 0, 0)
    start = 32 + 32 * len(segments) + len(header) + len(phdrs)
    entries, body = b"", b""
    for index, (_, _, data) in enumerate(segments):
        entries += struct.pack("<QQQQ", 0x800 | 0x4 | index << 20, start + len(body), len(data), len(data))
        body += data
    selfheader = b"\x4f\x15\x3d\x1d\x00\x01\x01\x12" + struct.pack("<IHHQHHI", 0x101, 32, 0, offset, len(segments), 0x22, 0)
    return selfheader + entries + header + phdrs + body


def png(size, rgb):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = b"".join(b"\0" + bytes(rgb) * size for _ in range(size))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)


def make(folder):
    game = os.path.join(folder, "game")
    write(os.path.join(game, "eboot.bin"), self_file("eboot.bin", False))
    write(os.path.join(game, "sce_module", "libc.prx"), self_file("libc.prx", True))
    write(os.path.join(game, "sce_sys", "icon0.png"), png(64, (200, 30, 40)))
    write(os.path.join(game, "sce_sys", "param.sfo"), b"\0PSF" + b"CUSA24769".ljust(28, b"\0"))
    write(os.path.join(game, "cpk", "Data.cpk"), b"CPK " + bytes(60))
    write(os.path.join(game, "cpk", "DataPS4PRO.cpk"), b"CPK " + b"PS4 Pro".ljust(60, b"\0"))
    write(os.path.join(folder, "update", "eboot.bin"), self_file("eboot.bin of the update", False))
    for name in FIRMWARE:
        write(os.path.join(folder, "modules", name + ".sprx"), self_file(name + ".sprx", True))
    write(os.path.join(folder, "fonts", "SST-Roman.otf"), b"OTTO" + bytes(60))


def spoil(kind, path):
    data = bytearray(open(path, "rb").read())
    if kind == "not-self":
        data = bytearray(b"this is not an executable\n")
    elif kind == "truncated":
        data = data[:100]
    elif kind == "encrypted":
        data[32] |= 0x2  # the first entry's flags
    else:
        sys.exit("dump.py: no such spoil: " + kind)
    write(path, bytes(data))


if __name__ == "__main__":
    if len(sys.argv) == 4 and sys.argv[1] == "--spoil":
        spoil(sys.argv[2], sys.argv[3])
    elif len(sys.argv) == 2:
        make(sys.argv[1])
    else:
        sys.exit(__doc__)
