#!/usr/bin/env python3
"""Stand-in for the game's SSO server and CDN.

    python3 stubs/cdn_server.py PORT NEW_DIR [OLD_DIR]

Builds in a temporary folder what the updater asks for:
  sso                           {"url": "http://127.0.0.1:PORT/cdn"}
  cdn/hybrid29/compress/        NEW_DIR zipped and cut into parts, plus manifest
  cdn/hybrid29/package/         each file of NEW_DIR at its relative path, plus manifest
  cdn/hybrid29/patch/           `bsdiff OLD NEW` for each file whose content changed since OLD_DIR,
                                named <old md5>_<new md5>, plus manifest
Each manifest is a JSON object of name -> MD5. Then it serves that folder on 127.0.0.1:PORT until
it is stopped. Needs Debian's bsdiff for patches.
"""
import functools
import hashlib
import http.server
import json
import os
import shutil
import signal
import subprocess
import sys
import tempfile
import zipfile

PART_COUNT = 3


def md5(path):
    with open(path, "rb") as f:
        return hashlib.md5(f.read()).hexdigest()


def files_of(root):
    """Relative paths, with '/', of every file under root."""
    found = []
    for folder, _, names in os.walk(root):
        for name in names:
            found.append(os.path.relpath(os.path.join(folder, name), root).replace(os.sep, "/"))
    return sorted(found)


def write_manifest(folder, hashes):
    with open(os.path.join(folder, "manifest"), "w") as f:
        json.dump(hashes, f)


def build_compress(new_dir, folder):
    archive = os.path.join(folder, "GAME.zip")
    with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as zf:
        for name in files_of(new_dir):
            zf.write(os.path.join(new_dir, name), name)
    with open(archive, "rb") as f:
        data = f.read()
    os.remove(archive)
    size = -(-len(data) // PART_COUNT)
    hashes = {}
    for index in range(PART_COUNT):
        part = data[index * size:(index + 1) * size]
        if part:
            name = "GAME.zip.%03d" % index
            with open(os.path.join(folder, name), "wb") as f:
                f.write(part)
            hashes[name] = hashlib.md5(part).hexdigest()
    write_manifest(folder, hashes)


def build_package(new_dir, folder):
    hashes = {}
    for name in files_of(new_dir):
        target = os.path.join(folder, name)
        os.makedirs(os.path.dirname(target), exist_ok=True)
        shutil.copyfile(os.path.join(new_dir, name), target)
        hashes[name] = md5(target)
    write_manifest(folder, hashes)


def build_patch(new_dir, old_dir, folder):
    hashes = {}
    if old_dir:
        for name in files_of(new_dir):
            old, new = os.path.join(old_dir, name), os.path.join(new_dir, name)
            if os.path.isfile(old) and md5(old) != md5(new):
                patch = os.path.join(folder, "%s_%s" % (md5(old), md5(new)))
                subprocess.run(["bsdiff", old, new, patch], check=True)
                hashes[os.path.basename(patch)] = md5(patch)
    write_manifest(folder, hashes)


def main():
    if len(sys.argv) not in (3, 4):
        sys.exit(__doc__)
    port, new_dir = int(sys.argv[1]), sys.argv[2]
    old_dir = sys.argv[3] if 4 == len(sys.argv) else None
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    with tempfile.TemporaryDirectory() as served:
        with open(os.path.join(served, "sso"), "w") as f:
            json.dump({"url": "http://127.0.0.1:%d/cdn" % port}, f)
        cdn = os.path.join(served, "cdn", "hybrid29")
        for part in ("compress", "package", "patch"):
            os.makedirs(os.path.join(cdn, part))
        build_compress(new_dir, os.path.join(cdn, "compress"))
        build_package(new_dir, os.path.join(cdn, "package"))
        build_patch(new_dir, old_dir, os.path.join(cdn, "patch"))
        handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=served)
        with http.server.ThreadingHTTPServer(("127.0.0.1", port), handler) as server:
            print("serving http://127.0.0.1:%d/sso" % port, flush=True)
            server.serve_forever()


if __name__ == "__main__":
    main()
