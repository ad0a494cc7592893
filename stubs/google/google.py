#!/usr/bin/env python3
"""Stand-in for Google's sign-in (OAuth 2.0 for installed apps) and the part of the Drive v3 REST
API that Toolbox's Backuper (src/BackuperGoogleDriveService.cs) calls. It listens on 127.0.0.1
only and keeps its Drive in a folder on this machine (--data): files.json holds each file's
metadata (id, name, mimeType, parents), content/<id> its bytes, tokens.json the tokens it issued.

  GET  /o/oauth2/v2/auth         sign-in page: pick an existing folder or type a new name
  GET  /o/oauth2/v2/auth/approve redirects to redirect_uri with code, state, folder_id, folder_name
  POST /token                    authorization_code (PKCE S256 checked) and refresh_token grants
  GET  /drive/v3/files/ID        files.get          GET /drive/v3/files?q=...  files.list
  POST /drive/v3/files           create (folders)   POST /upload/drive/v3/files?uploadType=multipart
  DELETE /drive/v3/files/ID      delete (a folder with everything in it)
Drive calls need "Authorization: Bearer <access token>" from /token, else 401. To expire or
revoke a sign-in, take its refresh token out of tokens.json (read again on every request).

Start: python3 stubs/google/google.py [--port 8790] [--data DIR]; it prints its address.
"""
import argparse, base64, hashlib, html, json, os, re, secrets, tempfile, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

FOLDER = "application/vnd.google-apps.folder"
LOCK = threading.Lock()
CODES = {}  # authorization code -> what the sign-in page saw


class Store:
    def __init__(self, root):
        self.root = root
        os.makedirs(os.path.join(root, "content"), exist_ok=True)

    def load(self, name, empty):
        path = os.path.join(self.root, name)
        if not os.path.exists(path):
            return empty
        with open(path, encoding="utf-8") as f:
            return json.load(f)

    def save(self, name, value):
        with open(os.path.join(self.root, name), "w", encoding="utf-8") as f:
            json.dump(value, f, indent=1)

    def files(self):
        return self.load("files.json", [])

    def tokens(self):
        return self.load("tokens.json", {"refresh": {}, "access": {}})


def parse_query(q):
    """The q forms Toolbox sends: clauses joined by 'and'; each one a test on a file."""
    tests = []
    for clause in re.split(r"\s+and\s+", q.strip()):
        m = re.fullmatch(r"'((?:[^'\\]|\\.)*)' in parents|(name|mimeType) = '((?:[^'\\]|\\.)*)'|trashed = (true|false)", clause.strip())
        if not m:
            raise ValueError("Invalid Value: " + clause)
        unescape = lambda s: re.sub(r"\\(.)", r"\1", s)
        if m.group(1) is not None:
            tests.append(lambda f, v=unescape(m.group(1)): v in f.get("parents", []))
        elif m.group(2):
            tests.append(lambda f, k=m.group(2), v=unescape(m.group(3)): f.get(k) == v)
        else:
            tests.append(lambda f, v=m.group(4) == "true": f.get("trashed", False) == v)
    return lambda f: all(t(f) for t in tests)


def folder_path(files, f):
    by_id = {x["id"]: x for x in files}
    names = [f["name"]]
    while f.get("parents") and f["parents"][0] in by_id:
        f = by_id[f["parents"][0]]
        names.insert(0, f["name"])
    return "/".join(names)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keep-alive and Expect: 100-continue, as .NET clients use them
    store = None

    def send(self, status, body=b"", kind="application/json", headers=()):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        elif isinstance(body, str):
            body = body.encode()
        self.send_response(status)
        for k, v in headers:
            self.send_header(k, v)
        if status != 204:
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if status != 204:
            self.wfile.write(body)

    def drive_error(self, status, message):
        self.send(status, {"error": {"code": status, "message": message}})

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def route(self, method):
        url = urlsplit(self.path)
        query = {k: v[-1] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        with LOCK:
            if method == "GET" and url.path == "/o/oauth2/v2/auth":
                return self.authorize_page(query)
            if method == "GET" and url.path == "/o/oauth2/v2/auth/approve":
                return self.approve(query)
            if method == "POST" and url.path == "/token":
                return self.token({k: v[-1] for k, v in parse_qs(self.body().decode()).items()})
            if url.path.startswith(("/drive/v3/files", "/upload/drive/v3/files")):
                tokens = self.store.tokens()
                auth = self.headers.get("Authorization", "")
                if not auth.startswith("Bearer ") or auth[7:] not in tokens["access"]:
                    return self.drive_error(401, "Request had invalid authentication credentials.")
                file_id = url.path[len("/drive/v3/files/"):] if url.path.startswith("/drive/v3/files/") else None
                if method == "GET" and file_id:
                    return self.get_file(file_id)
                if method == "GET":
                    return self.list_files(query)
                if method == "POST" and url.path == "/drive/v3/files":
                    return self.create(json.loads(self.body() or b"{}"), None)
                if method == "POST" and url.path == "/upload/drive/v3/files" and query.get("uploadType") == "multipart":
                    return self.upload()
                if method == "DELETE" and file_id:
                    return self.delete(file_id)
            self.send(404, "Not found", "text/plain")

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_DELETE(self):
        self.route("DELETE")

    def authorize_page(self, q):
        if q.get("response_type") != "code" or not q.get("client_id") or not re.match(r"http://(127\.0\.0\.1|localhost)(:\d+)?/", q.get("redirect_uri", "")):
            return self.send(400, "Error 400: invalid_request (client_id, response_type=code and a loopback redirect_uri are required)", "text/plain")
        files = self.store.files()
        folders = sorted((folder_path(files, f), f["id"]) for f in files if f["mimeType"] == FOLDER and not f.get("trashed"))
        hidden = "".join('<input type="hidden" name="%s" value="%s">' % (html.escape(k), html.escape(v)) for k, v in q.items())
        choices = "".join('<p><label><input type="radio" name="folder_id" value="%s"> %s</label></p>' % (html.escape(i), html.escape(p)) for p, i in folders)
        page = ("<html><head><title>Sign in - Google Drive (stand-in)</title></head><body>"
                "<h2>Sign in to Google Drive (stand-in)</h2><p>%s asks for access to files it creates in your Drive.</p>"
                '<form action="/o/oauth2/v2/auth/approve" method="get">%s<h3>Choose a folder</h3>%s'
                '<p><label>Or a new folder: <input type="text" name="new_folder"></label></p>'
                '<p><button type="submit">Allow</button></p></form></body></html>') % (html.escape(q["client_id"]), hidden, choices or "<p>(no folders yet)</p>")
        self.send(200, page, "text/html; charset=utf-8")

    def approve(self, q):
        files = self.store.files()
        folder = None
        if q.get("new_folder", "").strip():
            folder = self.add_file(files, {"name": q["new_folder"].strip(), "mimeType": FOLDER, "parents": ["root"]})
            self.store.save("files.json", files)
        elif q.get("folder_id"):
            folder = next((f for f in files if f["id"] == q["folder_id"]), None)
        code = secrets.token_urlsafe(24)
        CODES[code] = q
        answer = {"code": code, "state": q.get("state", "")}
        if folder:
            answer.update(folder_id=folder["id"], folder_name=folder["name"])
        self.send(302, "", "text/plain", [("Location", q["redirect_uri"] + ("&" if "?" in q["redirect_uri"] else "?") + urlencode(answer))])

    def token(self, form):
        tokens = self.store.tokens()
        grant = form.get("grant_type")
        if grant == "authorization_code":
            seen = CODES.pop(form.get("code", ""), None)
            if not seen or seen.get("client_id") != form.get("client_id") or seen.get("redirect_uri") != form.get("redirect_uri"):
                return self.send(400, {"error": "invalid_grant", "error_description": "Malformed auth code."})
            if seen.get("code_challenge"):
                verifier = form.get("code_verifier", "").encode()
                digest = base64.urlsafe_b64encode(hashlib.sha256(verifier).digest()).rstrip(b"=").decode()
                if digest != seen["code_challenge"] and not (seen.get("code_challenge_method") == "plain" and verifier.decode() == seen["code_challenge"]):
                    return self.send(400, {"error": "invalid_grant", "error_description": "code_verifier does not match the challenge."})
            refresh = "1//" + secrets.token_urlsafe(32)
            tokens["refresh"][refresh] = {"client_id": form["client_id"]}
        elif grant == "refresh_token":
            refresh = form.get("refresh_token", "")
            if refresh not in tokens["refresh"] or tokens["refresh"][refresh]["client_id"] != form.get("client_id"):
                return self.send(400, {"error": "invalid_grant", "error_description": "Token has been expired or revoked."})
        else:
            return self.send(400, {"error": "unsupported_grant_type"})
        access = "ya29." + secrets.token_urlsafe(32)
        tokens["access"][access] = refresh
        self.store.save("tokens.json", tokens)
        answer = {"access_token": access, "expires_in": 3599, "token_type": "Bearer", "scope": "https://www.googleapis.com/auth/drive.file"}
        if grant == "authorization_code":
            answer["refresh_token"] = refresh
        self.send(200, answer)

    def add_file(self, files, meta, content=None):
        f = {"id": secrets.token_urlsafe(18), "name": meta.get("name", "Untitled"),
             "mimeType": meta.get("mimeType", "application/octet-stream"), "parents": meta.get("parents") or ["root"]}
        if content is not None:
            with open(os.path.join(self.store.root, "content", f["id"]), "wb") as out:
                out.write(content)
            f["size"] = str(len(content))
        files.append(f)
        return f

    def get_file(self, file_id):
        f = next((f for f in self.store.files() if f["id"] == file_id), None)
        if not f:
            return self.drive_error(404, "File not found: %s." % file_id)
        self.send(200, f)

    def list_files(self, q):
        try:
            match = parse_query(q.get("q", "trashed = false"))
        except ValueError as e:
            return self.drive_error(400, str(e))
        self.send(200, {"kind": "drive#fileList", "files": [f for f in self.store.files() if match(f)]})

    def create(self, meta, content):
        files = self.store.files()
        known = {f["id"] for f in files} | {"root"}
        missing = [p for p in meta.get("parents") or [] if p not in known]
        if missing:
            return self.drive_error(404, "File not found: %s." % missing[0])
        f = self.add_file(files, meta, content)
        self.store.save("files.json", files)
        self.send(200, f)

    def upload(self):
        m = re.search(r'boundary="?([^";]+)"?', self.headers.get("Content-Type", ""))
        if not self.headers.get("Content-Type", "").startswith("multipart/related") or not m:
            return self.drive_error(400, "Multipart upload needs Content-Type multipart/related with a boundary.")
        parts = self.body().split(b"--" + m.group(1).encode())[1:-1]
        if len(parts) != 2:
            return self.drive_error(400, "Multipart upload needs exactly two parts (metadata, media).")
        meta, media = (p.split(b"\r\n\r\n", 1)[1][:-2] for p in parts)
        self.create(json.loads(meta), media)

    def delete(self, file_id):
        files = self.store.files()
        doomed = {file_id}
        while True:
            more = {f["id"] for f in files if set(f.get("parents", [])) & doomed} - doomed
            if not more:
                break
            doomed |= more
        if not any(f["id"] == file_id for f in files):
            return self.drive_error(404, "File not found: %s." % file_id)
        for i in doomed:
            path = os.path.join(self.store.root, "content", i)
            if os.path.exists(path):
                os.remove(path)
        self.store.save("files.json", [f for f in files if f["id"] not in doomed])
        self.send(204)


def main():
    parser = argparse.ArgumentParser(description="Stand-in for Google sign-in and Drive v3 (Toolbox Backuper).")
    parser.add_argument("--port", type=int, default=8790, help="0 picks a free port")
    parser.add_argument("--data", default=os.path.join(tempfile.gettempdir(), "toolbox-google"))
    args = parser.parse_args()
    Handler.store = Store(os.path.abspath(args.data))
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("Google stand-in on http://127.0.0.1:%d (data in %s)" % (server.server_port, Handler.store.root), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
