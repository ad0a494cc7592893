#!/usr/bin/env python3
"""Stand-in for Toolbox's update web site (UpdateService's UpdateManifestUrl and the installer
download). HTTPS on 127.0.0.1 only. GET /latest.php returns the manifest JSON that
UpdateService.CheckForUpdateAsync reads: latestVersion (given at start), downloadUrl (this
server's /ToolboxSetup.exe), and size and sha256 computed from the served installer file on every
request. --wrong-sha256 announces a hash that does not match the file (for the mismatch check).
GET /ToolboxSetup.exe returns the installer. Started by ./start, which makes the certificate."""
import argparse, hashlib, http.server, json, os, ssl

parser = argparse.ArgumentParser()
parser.add_argument("--version", required=True)
parser.add_argument("--port", type=int, default=8418)
parser.add_argument("--installer", required=True)
parser.add_argument("--cert", required=True)
parser.add_argument("--key", required=True)
parser.add_argument("--wrong-sha256", action="store_true")
options = parser.parse_args()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        with open(options.installer, "rb") as f:
            installer = f.read()
        if self.path == "/latest.php":
            sha256 = hashlib.sha256(installer).hexdigest()
            if options.wrong_sha256:
                sha256 = hashlib.sha256(b"not the installer" + installer).hexdigest()
            body = json.dumps({
                "latestVersion": options.version,
                "downloadUrl": "https://127.0.0.1:%d/ToolboxSetup.exe" % options.port,
                "size": len(installer),
                "sha256": sha256,
            }).encode()
            kind = "application/json"
        elif self.path == "/ToolboxSetup.exe":
            body, kind = installer, "application/octet-stream"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(options.cert, options.key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("update-server: https://127.0.0.1:%d/latest.php announces %s" % (options.port, options.version), flush=True)
server.serve_forever()
