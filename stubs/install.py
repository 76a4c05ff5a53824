#!/usr/bin/env python3
"""Lays out a stand-in RedM install for the run: install.py DIR (DIR is %LocalAppData%/RedM).

RedM.exe (the stand-in beside this file), RedM.app/data with cache folders and game-storage,
logs with a client log naming the graphics card, crashes with two minidumps (a fault in the NVIDIA
driver, and one at an address in no module), CitizenFX.ini on the beta channel with IVPath pointing
at a game folder that holds a mod DLL.
"""
import os, shutil, struct, sys, time


def minidump(path, code, addr, modules):
    """Writes a minidump with an exception stream and a module list (name, base, size)."""
    exc = struct.pack("<II", 1, 0) + struct.pack("<IIQQII", code, 0, 0, addr, 0, 0) + b"\0" * 120 + b"\0" * 8
    names_at = 32 + 24 + len(exc) + 4 + 108 * len(modules)
    mods, names = b"", b""
    for name, base, size in modules:
        mods += struct.pack("<QIIII", base, size, 0, 0, names_at + len(names)) + b"\0" * 84
        raw = name.encode("utf-16-le")
        names += struct.pack("<I", len(raw)) + raw + b"\0\0"
    streams = [(6, exc), (4, struct.pack("<I", len(modules)) + mods)]
    body, pos = b"", 32 + 24
    directory = b""
    for kind, data in streams:
        directory += struct.pack("<III", kind, len(data), pos)
        body += data
        pos += len(data)
    with open(path, "wb") as f:
        f.write(struct.pack("<IIIIIIQ", 0x504D444D, 0xA793, len(streams), 32, 0, 0, 0) + directory + body + names)


def main(top):
    app = os.path.join(top, "RedM.app")
    game = os.path.join(os.path.dirname(top), "RedDeadRedemption2")
    for d, files in {"data/cache": 40, "data/server-cache": 25, "data/server-cache-priv": 8, "data/nui-storage": 3, "data/game-storage": 12, "logs": 2, "crashes": 0}.items():
        os.makedirs(os.path.join(app, d), exist_ok=True)
        for i in range(files):
            with open(os.path.join(app, d, "file%d.bin" % i), "wb") as f:
                f.write(os.urandom(64 * 1024))
    os.makedirs(game, exist_ok=True)
    open(os.path.join(game, "RDR2.exe"), "wb").close()
    with open(os.path.join(game, "dinput8.dll"), "wb") as f:
        f.write(b"MZ")
    shutil.copy(os.path.join(os.path.dirname(os.path.abspath(__file__)), "RedM.exe"), os.path.join(top, "RedM.exe"))
    with open(os.path.join(app, "CitizenFX.ini"), "w") as f:
        f.write("[Game]\nIVPath=%s\nUpdateChannel=beta\nSavedBuildNumber=1491\n" % game)
    with open(os.path.join(app, "logs", "CitizenFX_log_2026.log"), "w") as f:
        f.write("[  1200] Initializing graphics\n[  1210] GPU: NVIDIA GeForce RTX 3070 (driver 566.36)\n")
    mods = [("C:\\Windows\\System32\\ntdll.dll", 0x7FF800000000, 0x200000),
            ("C:\\Windows\\System32\\DriverStore\\nvwgf2umx.dll", 0x7FF900000000, 0x4000000)]
    minidump(os.path.join(app, "crashes", "crash-old.dmp"), 0xC0000005, 0x123456789, mods)
    minidump(os.path.join(app, "crashes", "crash-new.dmp"), 0xC0000005, 0x7FF900123456, mods)
    old = time.time() - 3 * 86400
    os.utime(os.path.join(app, "crashes", "crash-old.dmp"), (old, old))


if __name__ == "__main__":
    main(sys.argv[1])
