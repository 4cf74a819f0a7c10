#!/usr/bin/env python3
# Stand-in for GitHub's API, release download and raw hosts (api.github.com, github.com,
# objects.githubusercontent.com, raw.githubusercontent.com), for runs and tests on this machine.
# The program reaches it through BRITEREL_GITHUB as http://127.0.0.1:PORT/<host>/<path>.
#
#   python3 github.py PORT [DATA_DIR]        (DATA_DIR default: github/ beside this script)
#
# DATA_DIR/releases/<owner>/<repo>/<tag>/<asset>  a release; latest = highest tag by version order.
#                                                  An asset that is a folder is zipped on request.
# DATA_DIR/raw/<path>                              raw.githubusercontent.com/<path>, served as it lies.
import io
import json
import os
import re
import stat
import sys
import time
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

DATA = ""


def version_key(tag):
    """Dotted numbers with an optional letter tail ("1.9.0b" > "1.9.0"), a leading v ignored."""
    t = tag[1:] if len(tag) > 1 and tag[0] in "vV" and tag[1].isdigit() else tag
    key = []
    for part in t.split("."):
        m = re.match(r"(\d*)(.*)", part)
        key.append((int(m.group(1)) if m.group(1) else 0, m.group(2).lower()))
    # A missing part is zero: "1.2" and "1.2.0" compare equal.
    while key and key[-1] == (0, ""):
        key.pop()
    return key


def safe_join(base, parts):
    """base/parts..., or None when a part would leave base."""
    if any(p in ("", ".", "..") or "/" in p or "\\" in p for p in parts):
        return None
    return os.path.join(base, *parts)


def zip_folder(folder):
    """The folder as zip bytes, symlinks followed, each file's Unix mode kept in external_attr."""
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for root, dirs, files in os.walk(folder, followlinks=True):
            dirs.sort()
            rel_root = os.path.relpath(root, folder)
            for name in sorted(files):
                path = os.path.join(root, name)
                if not os.path.isfile(path):
                    continue  # a dangling symlink is left out
                st = os.stat(path)
                arc = name if rel_root == "." else rel_root.replace(os.sep, "/") + "/" + name
                info = zipfile.ZipInfo(arc, time.localtime(st.st_mtime)[:6])
                info.compress_type = zipfile.ZIP_DEFLATED
                info.external_attr = (stat.S_IFREG | stat.S_IMODE(st.st_mode)) << 16
                info.create_system = 3  # Unix, so readers take the mode from the high bits
                with open(path, "rb") as f:
                    z.writestr(info, f.read())
    return buf.getvalue()


class Handler(BaseHTTPRequestHandler):
    server_version = "GitHubStandIn/1.0"
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass  # quiet: no line per request

    def send(self, code, body, ctype):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def send_json(self, code, obj):
        self.send(code, json.dumps(obj, indent=2).encode(), "application/json; charset=utf-8")

    def not_found(self):
        self.send_json(404, {"message": "Not Found", "documentation_url": "https://docs.github.com/rest"})

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        try:
            path = unquote(urlsplit(self.path).path)
            parts = [p for p in path.split("/") if p]
            if not parts:
                return self.not_found()
            host, rest = parts[0].lower(), parts[1:]
            if host == "api.github.com":
                return self.latest(rest)
            if host in ("github.com", "objects.githubusercontent.com"):
                return self.download(rest)
            if host == "raw.githubusercontent.com":
                return self.raw(rest)
            return self.not_found()
        except (BrokenPipeError, ConnectionResetError):
            pass

    def latest(self, rest):
        # repos/<owner>/<repo>/releases/latest
        if len(rest) != 5 or rest[0] != "repos" or rest[3:] != ["releases", "latest"]:
            return self.not_found()
        owner, repo = rest[1], rest[2]
        folder = safe_join(os.path.join(DATA, "releases"), [owner, repo])
        if folder is None or not os.path.isdir(folder):
            return self.not_found()
        tags = [t for t in os.listdir(folder) if os.path.isdir(os.path.join(folder, t)) and not t.startswith(".")]
        if not tags:
            return self.not_found()
        tag = max(tags, key=version_key)
        host = self.headers.get("Host") or "127.0.0.1:%d" % self.server.server_address[1]
        assets = []
        for i, name in enumerate(sorted(os.listdir(os.path.join(folder, tag)))):
            full = os.path.join(folder, tag, name)
            size = os.path.getsize(full) if os.path.isfile(full) else len(zip_folder(full))
            assets.append({
                "id": i + 1,
                "name": name,
                "content_type": "application/zip" if name.endswith(".zip") else "application/octet-stream",
                "state": "uploaded",
                "size": size,
                "browser_download_url": "http://%s/github.com/%s/%s/releases/download/%s/%s" % (host, owner, repo, tag, name),
            })
        self.send_json(200, {
            "tag_name": tag,
            "name": tag,
            "draft": False,
            "prerelease": False,
            "html_url": "https://github.com/%s/%s/releases/tag/%s" % (owner, repo, tag),
            "assets": assets,
        })

    def download(self, rest):
        # <owner>/<repo>/releases/download/<tag>/<name>
        if len(rest) != 6 or rest[2:4] != ["releases", "download"]:
            return self.not_found()
        full = safe_join(os.path.join(DATA, "releases"), [rest[0], rest[1], rest[4], rest[5]])
        if full is None:
            return self.not_found()
        if os.path.isdir(full):
            return self.send(200, zip_folder(full), "application/zip")
        if os.path.isfile(full):
            with open(full, "rb") as f:
                return self.send(200, f.read(), "application/octet-stream")
        return self.not_found()

    def raw(self, rest):
        full = safe_join(os.path.join(DATA, "raw"), rest)
        if full is None or not os.path.isfile(full):
            return self.send(404, b"404: Not Found", "text/plain; charset=utf-8")
        with open(full, "rb") as f:
            self.send(200, f.read(), "text/plain; charset=utf-8")


def main():
    global DATA
    if len(sys.argv) < 2:
        sys.exit("usage: github.py PORT [DATA_DIR]")
    port = int(sys.argv[1])
    here = os.path.dirname(os.path.abspath(__file__))
    DATA = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else os.path.join(here, "github"))
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.daemon_threads = True
    sys.stderr.write("github stand-in on http://127.0.0.1:%d, data %s\n" % (port, DATA))
    sys.stderr.flush()
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
