#!/usr/bin/env python3
"""Stand-in for the web services' servers (Flickr, Facebook, Evernote, Twitter, Google), which this
machine cannot reach. The run wrapper points their host names at 127.0.0.1 and starts this server
on ports 80 and 443 (TLS with the wrapper's certificate). It keeps what the services keep in the
folder $EDC_SERVICES_DIR, which the client-library stand-ins in stubs/ use too.
Usage: server.py CERT KEY
"""
import http.server, json, os, ssl, sys, threading, uuid
from urllib.parse import parse_qs, quote, urlsplit

STATE = os.environ.get("EDC_SERVICES_DIR", ".")


class Service(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body=b"", headers=None):
        if isinstance(body, str):
            body = body.encode()
        self.send_response(status)
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def host(self):
        return self.headers.get("Host", "").split(":")[0]

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def query(self):
        return {name: values[0] for name, values in parse_qs(urlsplit(self.path).query).items()}

    def form(self):
        return {name: values[0] for name, values in parse_qs(self.body().decode()).items()}

    def route(self, method):
        """The handler of the path, else of the longest path above it on the host."""
        parts = self.path.split("?")[0].split("/")
        handler = ROUTES.get((method, "*", "/".join(parts)))
        while handler is None and len(parts) > 1:
            handler = ROUTES.get((method, self.host(), "/".join(parts)))
            parts.pop()
        if handler is None:
            self.answer(404, "not found")
        else:
            handler(self)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    def log_message(self, format, *args):
        sys.stderr.write("services: %s %s\n" % (self.host(), format % args))


ROUTES = {("GET", "*", "/"): lambda request: request.answer(200, "<html>%s</html>" % request.host(),
                                                             {"Content-Type": "text/html"})}


def facebook_dialog(request):
    """The user signs in and agrees: a new user with its token, given to the redirect URI."""
    token = uuid.uuid4().hex
    os.makedirs(os.path.join(STATE, "facebook", token))
    location = "%s#access_token=%s&expires_in=3600" % (request.query()["redirect_uri"], token)
    request.answer(302, "", {"Location": location})


def oauth_authorize(service):
    """The user authorises a request token of the service: the verifier is kept with the token
    (in the folder the service's client-library stand-in keeps it) and given to its callback."""
    def authorize(request):
        token = request.query().get("oauth_token", "")
        path = os.path.join(STATE, service, "requests", os.path.basename(token))
        if not token or not os.path.isfile(path):
            return request.answer(400, "oauth_problem=token_rejected")
        callback = open(path).read().splitlines()[0]
        verifier = uuid.uuid4().hex
        with open(path, "w") as f:
            f.write("%s\n%s\n" % (callback, verifier))
        location = "%s?oauth_token=%s&oauth_verifier=%s" % (callback, token, verifier)
        request.answer(302, "", {"Location": location})
    return authorize


EVERNOTE_NOTE_STORE = "/shard/s1/notestore"


def evernote_oauth(request):
    """Temporary credentials for a callback, or, for an authorised one and its verifier, the
    access token and the URL of the note store that keeps the user."""
    query = request.query()
    requests = os.path.join(STATE, "evernote", "requests")
    if "oauth_callback" in query:
        token = uuid.uuid4().hex
        os.makedirs(requests, exist_ok=True)
        with open(os.path.join(requests, token), "w") as f:
            f.write(query["oauth_callback"] + "\n")
        return request.answer(200, "oauth_token=%s&oauth_token_secret=&oauth_callback_confirmed=true" % token)
    path = os.path.join(requests, os.path.basename(query.get("oauth_token", "")))
    if not os.path.isfile(path) or open(path).read().splitlines()[1:2] != [query.get("oauth_verifier")]:
        return request.answer(401, "oauth_problem=token_rejected")
    os.remove(path)
    access = "S=s1:U=1:E=%s" % uuid.uuid4().hex
    os.makedirs(os.path.join(STATE, "evernote", EVERNOTE_NOTE_STORE.strip("/"), access))
    request.answer(200, "oauth_token=%s&oauth_token_secret=&edam_shard=s1&edam_userId=1&edam_noteStoreUrl=%s" % (
        quote(access, safe=""), quote("https://www.evernote.com" + EVERNOTE_NOTE_STORE, safe="")))


def google_path(*parts):
    return os.path.join(STATE, "google", *[os.path.basename(part) for part in parts])


def google_keep(folder, name, value):
    os.makedirs(google_path(folder), exist_ok=True)
    with open(google_path(folder, name), "w") as f:
        f.write(value)


def google_read(folder, name):
    path = google_path(folder, name or "-")
    return open(path).read() if os.path.isfile(path) else None


def google_consent(request):
    """The user signs in and agrees: a new user, and a code for it given to the redirect URI."""
    user, code = uuid.uuid4().hex, uuid.uuid4().hex
    os.makedirs(google_path("users", user))
    google_keep("codes", code, user)
    request.answer(302, "", {"Location": "%s?code=%s" % (request.query()["redirect_uri"], code)})


def google_token(request):
    """The token endpoint: authorization_code and refresh_token grants, answered as JSON."""
    form = request.form()
    answer = {"token_type": "Bearer", "expires_in": 3600}
    if form.get("grant_type") == "authorization_code":
        user = google_read("codes", form.get("code"))
        if user:
            os.remove(google_path("codes", form["code"]))
            answer["refresh_token"] = uuid.uuid4().hex
            google_keep("refresh", answer["refresh_token"], user)
    else:
        user = google_read("refresh", form.get("refresh_token"))
    if not user:
        return request.answer(400, json.dumps({"error": "invalid_grant"}), {"Content-Type": "application/json"})
    answer["access_token"] = uuid.uuid4().hex
    google_keep("tokens", answer["access_token"], user)
    request.answer(200, json.dumps(answer), {"Content-Type": "application/json"})


def google_user(request):
    token = request.headers.get("Authorization", "").split(",")[0].replace("Bearer ", "").strip()
    return google_read("tokens", token)


def drive_start(request):
    """Opens a resumable upload session, into the root or the folder of the path (folder%3AID)."""
    user = google_user(request)
    if not user:
        return request.answer(401, "Invalid Credentials")
    path = request.path.split("?")[0]
    folder = path.split("folder%3A")[1].split("/")[0] if "folder%3A" in path else "root"
    if folder != "root" and not os.path.isdir(google_path("users", user, "drive", folder)):
        return request.answer(404, "File not found: " + folder)
    session = uuid.uuid4().hex
    title = json.loads(request.body() or b"{}").get("title") or request.headers.get("Slug", session)
    google_keep("sessions", session, json.dumps({"user": user, "folder": folder, "title": title}))
    location = "https://www.googleapis.com/upload/drive/v2/files?uploadType=resumable&upload_id=" + session
    request.answer(200, "", {"Location": location})


def drive_put(request):
    """Takes a part of the file of an upload session; the last part files it in its folder."""
    session = google_read("sessions", request.query().get("upload_id"))
    if not session or google_user(request) != json.loads(session)["user"]:
        return request.answer(404, "No such upload session")
    session = json.loads(session)
    data = google_path("sessions", request.query()["upload_id"] + ".data")
    with open(data, "ab") as f:
        f.write(request.body())
    total = int(request.headers.get("Content-Range", "/0").split("/")[1])
    if os.path.getsize(data) < total:
        return request.answer(200, "")
    folder = google_path("users", session["user"], "drive", session["folder"])
    os.makedirs(folder, exist_ok=True)
    os.replace(data, os.path.join(folder, os.path.basename(session["title"])))
    request.answer(200, json.dumps({"title": session["title"]}), {"Content-Type": "application/json"})


ROUTES[("GET", "accounts.google.com", "/o/oauth2/auth")] = google_consent
ROUTES[("POST", "accounts.google.com", "/o/oauth2/token")] = google_token
ROUTES[("POST", "www.googleapis.com", "/upload/drive/v2/files")] = drive_start
ROUTES[("PUT", "www.googleapis.com", "/upload/drive/v2/files")] = drive_put
ROUTES[("GET", "www.evernote.com", "/oauth")] = evernote_oauth
ROUTES[("GET", "www.evernote.com", "/OAuth.action")] = oauth_authorize("evernote")
ROUTES[("GET", "www.facebook.com", "/dialog/oauth")] = facebook_dialog
ROUTES[("GET", "www.flickr.com", "/services/oauth/authorize")] = oauth_authorize("flickr")
ROUTES[("GET", "api.twitter.com", "/oauth/authorize")] = oauth_authorize("twitter")


def serve(port, context=None):
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Service)
    if context is not None:
        server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()


if __name__ == "__main__":
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    os.makedirs(STATE, exist_ok=True)
    serve(80)
    serve(443, context)
    threading.Event().wait()
