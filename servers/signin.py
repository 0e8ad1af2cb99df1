"""Stands in for Google's and Microsoft's sign-in servers and the Google Admin directory (Chrome OS devices).

GET  .../auth or .../authorize?redirect_uri=&state=[&login_hint=]  signs in login_hint (else admin@example.org)
     and sends the browser back to redirect_uri with a code.
POST .../token  exchanges a code (or a refresh token) for a token; its id_token names the signed-in user.
GET  /admin/directory/v1/customer/C/devices/chromeos  the devices (a Bearer token is needed from here on);
POST .../chromeos/moveDevicesToOu?orgUnitPath=  {"deviceIds": [...]};  POST .../chromeos/ID/action  {"action": "disable"}.
"""
import base64, json, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qsl, urlencode

codes, tokens = {}, {}
devices = [
    {"deviceId": "dev-1", "serialNumber": "CR-1001", "model": "Acer Chromebook 311", "orgUnitPath": "/Students", "status": "ACTIVE"},
    {"deviceId": "dev-2", "serialNumber": "CR-1002", "model": "HP Chromebook 14", "orgUnitPath": "/Staff", "status": "ACTIVE"},
    {"deviceId": "dev-3", "serialNumber": "CR-1003", "model": "Lenovo 100e", "orgUnitPath": "/Students", "status": "ACTIVE"},
]


def b64(value):
    return base64.urlsafe_b64encode(json.dumps(value).encode()).decode().rstrip("=")


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body=None, location=None):
        data = json.dumps(body if body is not None else {}).encode()
        self.send_response(status)
        if location:
            self.send_header("Location", location)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        query = dict(parse_qsl(url.query))
        if url.path.endswith(("/auth", "/authorize")):
            code = secrets.token_hex(8)
            codes[code] = query.get("login_hint", "admin@example.org")
            sep = "&" if "?" in query["redirect_uri"] else "?"
            return self.reply(302, location=query["redirect_uri"] + sep + urlencode({"code": code, "state": query.get("state", "")}))
        if self.user() and url.path.endswith("/devices/chromeos"):
            return self.reply(200, {"kind": "admin#directory#chromeosdevices", "chromeosdevices": devices})
        self.reply(404 if self.user() else 401, {"error": "not found or not signed in"})

    def do_POST(self):
        url = urlparse(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        if url.path.endswith("/token"):
            form = dict(parse_qsl(body))
            user = codes.pop(form.get("code"), None) or tokens.get(form.get("refresh_token"))
            if not user:
                return self.reply(400, {"error": "invalid_grant", "error_description": "Unknown code"})
            access, refresh = secrets.token_hex(16), secrets.token_hex(16)
            tokens[access] = tokens[refresh] = user
            claims = {"iss": "census-signin", "sub": user, "email": user, "name": user, "preferred_username": user}
            return self.reply(200, {"access_token": access, "token_type": "Bearer", "expires_in": 3600, "refresh_token": refresh,
                                    "id_token": b64({"alg": "none"}) + "." + b64(claims) + "."})
        if not self.user():
            return self.reply(401, {"error": "not signed in"})
        data = json.loads(body or "{}")
        if url.path.endswith("/chromeos/moveDevicesToOu"):
            for device in devices:
                if device["deviceId"] in data.get("deviceIds", []):
                    device["orgUnitPath"] = dict(parse_qsl(url.query))["orgUnitPath"]
            return self.reply(200)
        if url.path.endswith("/action"):
            for device in devices:
                if device["deviceId"] == url.path.split("/")[-2] and data.get("action") == "disable":
                    device["status"] = "DISABLED"
            return self.reply(200)
        self.reply(404, {"error": "not found"})

    def user(self):
        return tokens.get(self.headers.get("Authorization", "").replace("Bearer ", ""))


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
