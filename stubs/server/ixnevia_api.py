#!/usr/bin/env python3
"""Stand-in for the Ixnevia API and its download server, which can't be had here.

Serves, on 127.0.0.1:PORT, what the installer's API client (CommonUtils/API/IxneviaAPI.cs) asks for:
  GET  /installer/info   the install info: the setup archive it serves (IxneviaSetup.7z in FILES_DIR),
                         with version, URL, and the MD5/SHA1 of the IxneviaSetup.exe inside it (computed
                         from FILES_DIR/IxneviaSetup.exe), the game list (gamelist.xml) and the bundled apps
                         (each file in FILES_DIR/bundled/, its name without extension as the app id).
                         FILES_DIR/info.json, when present, is merged over that answer (a run's own data:
                         content recommendations, state times, experiments, a wrong checksum, ...).
  GET  /files/NAME       a file of FILES_DIR.
  POST /counters, /tracking, /analytics (any other POST too)
                         appended, one line each ("POST /path <body>"), to LOG_FILE; answers 200.
Every GET is appended to LOG_FILE too ("GET /path?query").
Usage: ixnevia_api.py PORT FILES_DIR LOG_FILE
"""
import hashlib
import json
import os
import sys
import threading
from http.server import HTTPServer, BaseHTTPRequestHandler

PORT, FILES_DIR, LOG_FILE = int(sys.argv[1]), sys.argv[2], sys.argv[3]
LOCK = threading.Lock()


def log(line):
    with LOCK, open(LOG_FILE, "a", encoding="utf-8") as f:
        f.write(line + "\n")


def digest(name, path):
    h = hashlib.new(name)
    with open(path, "rb") as f:
        h.update(f.read())
    return h.hexdigest()


def merge(base, extra):
    for key, value in extra.items():
        if isinstance(value, dict) and isinstance(base.get(key), dict):
            merge(base[key], value)
        else:
            base[key] = value
    return base


def install_info(base_url):
    setup_exe = os.path.join(FILES_DIR, "IxneviaSetup.exe")
    info = {
        "setupVersionInfo": {
            "version": "1.0.0",
            "url": base_url + "/files/IxneviaSetup.7z",
            "md5": digest("md5", setup_exe),
            "sha1": digest("sha1", setup_exe),
            "isDotNetSetup": False,
        },
        "gameListUrl": base_url + "/files/gamelist.xml",
        "bundledApps": {},
    }
    bundled = os.path.join(FILES_DIR, "bundled")
    if os.path.isdir(bundled):
        for name in sorted(os.listdir(bundled)):
            app_id = os.path.splitext(name)[0]
            info["bundledApps"][app_id] = {"name": app_id, "version": "1.0", "url": base_url + "/files/bundled/" + name}
    extra = os.path.join(FILES_DIR, "info.json")
    if os.path.exists(extra):
        with open(extra, encoding="utf-8") as f:
            merge(info, json.load(f))
    return info


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body, content_type="application/json"):
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        log("GET " + self.path)
        path = self.path.split("?", 1)[0]
        if path == "/installer/info":
            base_url = "http://%s:%d" % self.server.server_address
            return self.answer(200, json.dumps(install_info(base_url)).encode())
        if path.startswith("/files/"):
            file_path = os.path.normpath(os.path.join(FILES_DIR, path[len("/files/"):]))
            if file_path.startswith(os.path.abspath(FILES_DIR)) and os.path.isfile(file_path):
                with open(file_path, "rb") as f:
                    return self.answer(200, f.read(), "application/octet-stream")
        self.answer(404, b"{}")

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8", "replace")
        log("POST " + self.path + " " + body.replace("\n", " "))
        self.answer(200, b"{}")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    FILES_DIR = os.path.abspath(FILES_DIR)
    server = HTTPServer(("127.0.0.1", PORT), Handler)
    print("listening on 127.0.0.1:%d" % PORT, flush=True)
    server.serve_forever()
