#!/usr/bin/env python3
"""Stand-in for the launcher's update server and its mirrors, which can't be had here.

Publishes a client folder as the full package (ClientAll.zip split into data.NNN.zip parts on each
mirror, parts_md5.txt, url.txt) and an optional patch folder (<md5>.zip, patch_url.txt), in the
layouts that Form1 reads, then serves them from 127.0.0.1 under /Client/.
Point the launcher at it with LEGEND_UPDATE_BASE=http://127.0.0.1:PORT/Client/ (the line it prints).
"""
import argparse
import functools
import hashlib
import http.server
import io
import os
import tempfile
import zipfile


def zip_folder(folder):
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as archive:
        for root, _, files in os.walk(folder):
            for name in sorted(files):
                path = os.path.join(root, name)
                archive.write(path, os.path.relpath(path, folder))
    return data.getvalue()


def md5(data):
    return hashlib.md5(data).hexdigest()


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data.encode() if isinstance(data, str) else data)


def publish(out, base, client, parts, mirrors, patch):
    package = zip_folder(client)
    size = -(-len(package) // parts)
    chunks = [package[i * size:(i + 1) * size] for i in range(parts)]
    prefixes = [f"{base}mirror{m}/" for m in range(1, mirrors + 1)]
    for m in range(1, mirrors + 1):
        for i, chunk in enumerate(chunks, 1):
            write(os.path.join(out, f"mirror{m}", f"data.{i:03}.zip"), chunk)
    package_md5 = md5(package)
    lines = [f"data.{i:03}.zip {md5(chunk)} {len(chunk)}" for i, chunk in enumerate(chunks, 1)]
    write(os.path.join(out, "parts_md5.txt"), "\n".join(lines + [f"ClientAll.zip {package_md5}"]) + "\n")
    write(os.path.join(out, "url.txt"), "\n".join([str(mirrors)] + prefixes + [str(parts), package_md5]) + "\n")
    patch_lines = [base + "patch/"]
    if patch:
        data = zip_folder(patch)
        patch_lines.append(md5(data))
        write(os.path.join(out, "patch", patch_lines[1] + ".zip"), data)
    write(os.path.join(out, "patch_url.txt"), "\n".join(patch_lines) + "\n")


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--client", required=True, help="folder published as the full package")
    parser.add_argument("--patch", help="folder published as the patch")
    parser.add_argument("--parts", type=int, default=3)
    parser.add_argument("--mirrors", type=int, default=2)
    parser.add_argument("--port", type=int, default=8765, help="0 picks a free port")
    parser.add_argument("--out", help="where the published files are written (default: a new temporary folder)")
    args = parser.parse_args()
    root = args.out or tempfile.mkdtemp(prefix="legend-update-")
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
    base = f"http://127.0.0.1:{server.server_address[1]}/Client/"
    publish(os.path.join(root, "Client"), base, args.client, args.parts, args.mirrors, args.patch)
    print(base, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
