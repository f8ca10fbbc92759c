#!/usr/bin/env python3
"""Stand-in for the launcher's file server (the mirrors named by ResourceMirrorUrls) and the news API.

Not the real servers: it lays out a small set of launcher data files under --root, computes
evlarel_manifest.json from them (sizes, XXH64 by `xxhsum -H64`, type by folder), makes the
zip archives, writes the news feed (news/api/) with its images and the mods (mods/: index.json
and two mods, one depending on the other), and serves the folder on 127.0.0.1 with python's
http.server.
Point the programs at it with EVLAREL_MIRROR=http://127.0.0.1:<port> and
EVLAREL_NEWS_API=http://127.0.0.1:<port>/news/api/.
"""
import argparse
import functools
import http.server
import json
import os
import shutil
import subprocess
import struct
import zipfile
import zlib

# The files the launcher asks for by name stay out of the manifest's file list.
BY_NAME = {"evlarel_manifest.json", "update.json", "evlarel_game.zip", "Advance Launcher.exe",
           "Plugins/cef_assets.zip"}
TYPES = {"GTA": 0, "Plugins": 2, "Drivers": 3}  # anything else is a bin file (type 1)

GAME_FILES = {
    "gta_sa.exe": "game executable\n",
    "samp.dll": "multiplayer library\n",
    "AdvanceCore.asi": "core plugin\n",
    "vorbis.dll": "audio codec\n",
    "data/handling.cfg": "handling data\n",
}
PLUGIN_FILES = {
    "cef.dll": "cef plugin\n",
    "voice.dll": "voice chat plugin\n",
    "d3d9.dll": "dxvk library\n",
    "cef/assets/index.html": "<html>hud</html>\n",
    "cef/assets/css/hud.css": "body { margin: 0 }\n",
}
DRIVER_FILES = {
    "dxwebsetup.exe": "directx installer\n",
    "vcredist_x86-x64_2005-2017.exe": "visual c++ installer\n",
}
BIN_FILES = {"bass.dll": "sound library\n"}


def write(path, content):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w", encoding="utf-8") as f:
        f.write(content)


def zip_folder(folder, archive):
    with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as z:
        for base, _, files in os.walk(folder):
            for name in sorted(files):
                full = os.path.join(base, name)
                z.write(full, os.path.relpath(full, folder))


def xxh64(path):
    return subprocess.run(["xxhsum", "-H64", path], check=True, capture_output=True,
                          text=True).stdout.split()[0]


def payload_files(launcher):
    files = []
    for base, _, names in os.walk(launcher):
        for name in sorted(names):
            full = os.path.join(base, name)
            rel = os.path.relpath(full, launcher).replace(os.sep, "/")
            if rel in BY_NAME:
                continue
            top, _, rest = rel.partition("/")
            kind = TYPES.get(top, 1) if rest else 1
            files.append({"Path": rest if kind != 1 else rel, "Size": os.path.getsize(full),
                          "Hash": xxh64(full), "Type": kind})
    return files


def build_launcher(root, launcher_version, payload_version):
    launcher = os.path.join(root, "launcher")
    for folder, files in (("GTA", GAME_FILES), ("Plugins", PLUGIN_FILES),
                          ("Drivers", DRIVER_FILES), ("", BIN_FILES)):
        for path, content in files.items():
            write(os.path.join(launcher, folder, path), content)

    zip_folder(os.path.join(launcher, "GTA"), os.path.join(launcher, "evlarel_game.zip"))
    zip_folder(os.path.join(launcher, "Plugins", "cef", "assets"),
               os.path.join(launcher, "Plugins", "cef_assets.zip"))
    write(os.path.join(launcher, "Advance Launcher.exe"),
          f"#!/bin/sh\necho \"Advance Launcher {launcher_version} started\"\n")
    write(os.path.join(launcher, "update.json"), json.dumps({
        "DefaultMessage": "Доступна новая версия лаунчера.",
        "Messages": [{"TargetVersion": launcher_version,
                      "Text": f"Версия {launcher_version}: обновлённый лаунчер."}],
    }, ensure_ascii=False))
    manifest = {"LauncherVersion": launcher_version, "PayloadVersion": payload_version,
                "PayloadFiles": payload_files(launcher)}
    write(os.path.join(launcher, "evlarel_manifest.json"), json.dumps(manifest, indent=1))


def png(path, rgb, width=320, height=180):
    """A plain one-colour PNG."""
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = b"".join(b"\0" + bytes(rgb) * width for _ in range(height))
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
                + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


def build_news(root, base_url):
    items = [("Открытие нового сезона", (200, 60, 60), "new-season"),
             ("Обновление лаунчера", (60, 120, 200), "launcher-update")]
    news = []
    for i, (title, rgb, slug) in enumerate(items, 1):
        png(os.path.join(root, "news", "images", f"{i}.png"), rgb)
        news.append({"Title": title, "ImageSrc": f"{base_url}/news/images/{i}.png", "Slug": slug})
    write(os.path.join(root, "news", "api", "index.html"),
          json.dumps({"Count": len(news), "News": news}, ensure_ascii=False))


# Mods: files by path in the game folder. base-pack replaces a game file that the manifest lists.
MODS = [
    {"Id": "base-pack", "Title": "Базовый набор", "Version": "1.0", "DependsOn": [],
     "files": {"data/handling.cfg": "handling data (base-pack)\n",
               "modloader/base-pack/base.txt": "base pack\n"}},
    {"Id": "hud-pack", "Title": "Новый HUD", "Version": "1.1", "DependsOn": ["base-pack"],
     "files": {"modloader/hud-pack/hud.txt": "hud pack\n"}, "preview": (90, 160, 90)},
]


def build_mods(root):
    index = []
    for mod in MODS:
        folder = os.path.join(root, "mods", mod["Id"])
        archive = os.path.join(folder, mod["Id"] + ".zip")
        os.makedirs(folder, exist_ok=True)
        with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as z:
            for path, content in mod["files"].items():
                z.writestr(path, content)
        if "preview" in mod:
            png(os.path.join(folder, "preview.jpg"), mod["preview"])  # PNG bytes under the name asked for
        index.append({"Id": mod["Id"], "Title": mod["Title"], "Version": mod["Version"],
                      "DependsOn": mod["DependsOn"],
                      "Archive": {"File": os.path.basename(archive), "Size": os.path.getsize(archive),
                                  "Hash": xxh64(archive)}})
    write(os.path.join(root, "mods", "index.json"), json.dumps(index, ensure_ascii=False, indent=1))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--root", default="/tmp/evlarel-mirror")
    parser.add_argument("--launcher-version", default="1.0.0")
    parser.add_argument("--payload-version", default="1")
    args = parser.parse_args()

    shutil.rmtree(args.root, ignore_errors=True)
    build_launcher(args.root, args.launcher_version, args.payload_version)
    build_news(args.root, f"http://127.0.0.1:{args.port}")
    build_mods(args.root)

    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.root)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
    print(f"mirror: serving {args.root} on http://127.0.0.1:{args.port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
