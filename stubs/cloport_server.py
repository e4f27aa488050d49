#!/usr/bin/env python3
"""Stand-in for the CloPort server (the real one cannot be had here); written from what ClonetEngine sends and reads.

Usage: cloport_server.py CONFIG.json STORE_DIR [PORT]

Serves GET test.htm and answers the upload ("receive"), download ("send") and confirm scripts and their NCTS,
NCTS test and NCTS delivery twins under the script names in CONFIG.json. Files live in STORE_DIR/<remote path>/
(NCTS files in STORE_DIR/ncts, ncts-test, ncts-delivery; NCTS uploads in their sent/ subfolder). A wrong user or password gets the 406 XML error answer.
Requests sent to it as an HTTP proxy (absolute URL in the request line) are served the same way.
"""
import base64, json, os, re, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

CONFIG = json.load(open(sys.argv[1]))
STORE = sys.argv[2]
SCRIPTS = CONFIG["scripts"]
ROLES = {}
for channel, prefix in (("", ""), ("ncts", "ncts_"), ("ncts-test", "ncts_test_"), ("ncts-delivery", "ncts_delivery_")):
    for role in ("receive", "send", "confirm"):
        if SCRIPTS.get(prefix + role):
            ROLES[SCRIPTS[prefix + role].strip("/")] = (role, channel)


def folder(channel, path):
    parts = [channel] + [p for p in path.replace("\\", "/").split("/") if p not in ("", ".", "..")]
    return os.path.join(STORE, *[p for p in parts if p])


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body=b"", content_type="text/plain"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def script(self):
        return urllib.parse.urlsplit(self.path).path.strip("/")

    def do_GET(self):
        if self.script() == "test.htm":
            self.answer(200, b"<html><body>CloPort</body></html>", "text/html")
        else:
            self.answer(404)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8", "replace")
        role, channel = ROLES.get(self.script(), (None, None))
        if role is None:
            return self.answer(404)
        user = re.search(r'<user name="([^"]*)" password="([^"]*)"/>', body)
        if not user or (user.group(1), user.group(2)) != (CONFIG["user"], CONFIG["password"]):
            error = ('<?xml version="1.0" encoding="utf-8"?>\r\n<error>\r\n<log>CloPort: odmitnuto prihlaseni uzivatele</log>\r\n'
                     '<message>Chybne jmeno nebo heslo uzivatele</message>\r\n</error>\r\n')
            return self.answer(406, error.encode(), "text/xml")
        path = re.search(r'<path name="([^"]*)"/>', body)
        path = path.group(1) if path else ""
        base64_data = CONFIG.get("base64") == "1" or channel != ""
        getattr(self, role)(body, channel, path, base64_data)

    def receive(self, body, channel, path, base64_data):
        boundary = "--" + re.search(r'boundary="?([^";]+)', self.headers["Content-Type"]).group(1)
        part = body.split(boundary)[2]
        headers, content = part.split("\r\n\r\n", 1)
        name = re.search(r'filename="([^"]*)"', headers).group(1)
        target = re.search(r"X-Target-Path: (.*)", headers)
        content = content[:-2] if content.endswith("\r\n") else content
        data = base64.b64decode(content.strip()) if base64_data else content.encode("utf-8")
        where = folder(channel, target.group(1).strip() if target else "sent")
        os.makedirs(where, exist_ok=True)
        with open(os.path.join(where, name), "wb") as f:
            f.write(data)
        self.answer(202, b"Accepted")

    def send(self, body, channel, path, base64_data):
        where = folder(channel, path)
        names = sorted(n for n in os.listdir(where) if os.path.isfile(os.path.join(where, n))) if os.path.isdir(where) else []
        if not names:
            return self.answer(204)
        out = []
        for name in names:
            data = open(os.path.join(where, name), "rb").read()
            out += ["--unique_boundary", "Content-Type: application/X-Cloport",
                    'Content-Disposition: attachment; filename="%s"' % name if path else
                    "Content-Disposition: attachment; filename=%s" % name, "X-File-Flags: None", ""]
            if base64_data:
                text = base64.b64encode(data).decode()
                out += [text[i:i + 76] for i in range(0, len(text), 76)]
            else:
                out += data.decode("utf-8").splitlines()
        out.append("--unique_boundary--")
        content_type = 'multipart/mixed; boundary="unique_boundary"' if path else "multipart/mixed; boundary=unique_boundary"
        self.answer(200, ("\r\n".join(out) + "\r\n").encode("utf-8"), content_type)

    def confirm(self, body, channel, path, base64_data):
        where = folder(channel, path)
        confirmed = {n.upper() for n in re.findall(r'<confirmation filename="([^"]*)">', body)}
        for name in os.listdir(where) if os.path.isdir(where) else []:
            if name.upper() in confirmed:
                os.remove(os.path.join(where, name))
        self.answer(200, b"OK")


if __name__ == "__main__":
    port = int(sys.argv[3]) if len(sys.argv) > 3 else int(CONFIG["a"]["port"])
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
