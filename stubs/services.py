#!/usr/bin/env python3
"""Stand-in for the web services that the brewery programs call: iiko, Google Sheets, Tochka, a 1C
OData publication and the launcher's update origin. A local HTTP proxy on 127.0.0.1 (port from
STUB_PORT, default 3128) takes CONNECT for those hosts and ends TLS with a certificate for the host,
signed by a stand-in CA made with openssl on first start in stubs/ca (git-ignored). The answers come
from services.json; the origin serves the files in stubs/origin (git-ignored). Any other host is
refused. Start the programs with https_proxy=http://127.0.0.1:PORT."""
import base64, json, os, re, secrets, socketserver, ssl, subprocess, threading
from http.server import BaseHTTPRequestHandler
from urllib.parse import unquote, urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
CA = os.path.join(HERE, "ca")
ORIGIN = os.path.join(HERE, "origin")
DATA = json.load(open(os.path.join(HERE, "services.json"), encoding="utf-8"))
TOKENS = {}  # iiko access token -> apiKey
LOCK = threading.Lock()


def openssl(*args):
    subprocess.run(["openssl", *args], cwd=CA, check=True, capture_output=True)


def context(host):
    """A TLS context with a certificate for host, made and signed by the stand-in CA once."""
    with LOCK:
        crt = os.path.join(CA, host + ".crt")
        if not os.path.exists(crt):
            openssl("req", "-new", "-newkey", "rsa:2048", "-nodes", "-keyout", host + ".key", "-subj", "/CN=" + host, "-out", host + ".csr")
            with open(os.path.join(CA, host + ".ext"), "w") as ext:
                ext.write("subjectAltName=DNS:%s\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n" % host)
            openssl("x509", "-req", "-in", host + ".csr", "-CA", "ca.crt", "-CAkey", "ca.key", "-CAcreateserial", "-days", "825", "-sha256", "-extfile", host + ".ext", "-out", host + ".crt")
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(crt, os.path.join(CA, host + ".key"))
        return ctx


def column(letters):
    n = 0
    for c in letters.upper():
        n = n * 26 + ord(c) - 64
    return n


def letters(n):
    s = ""
    while n:
        n, r = divmod(n - 1, 26)
        s = chr(65 + r) + s
    return s


def quoted(title):
    return "'" + title.replace("'", "''") + "'"


def grid(sheet):
    """The sheet's rows as stored: values, repeated 'repeat' times."""
    return sheet.get("values", []) * sheet.get("repeat", 1)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    host = None

    def reply(self, code, body=b"", kind="application/json; charset=utf-8"):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode() if kind.startswith("application/json") else body.encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        if host not in SERVICES:
            self.reply(403, "host refused by the stand-in", "text/plain")
            self.close_connection = True
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        # The requests that follow on this connection are read from the TLS stream.
        self.connection = context(host).wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.host = host
        self.close_connection = False

    def serve(self, method):
        if self.host is None:
            return self.reply(403, "only CONNECT is served", "text/plain")
        url = urlsplit(self.path)
        size = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(size) if size else b""
        try:
            SERVICES[self.host](self, method, url, body)
        except (ValueError, KeyError, TypeError) as error:
            self.reply(400, {"error": str(error)})

    def do_GET(self):
        self.serve("GET")

    def do_POST(self):
        self.serve("POST")

    def bearer(self):
        value = self.headers.get("Authorization", "")
        return value[7:] if value.startswith("Bearer ") else None

    def log_message(self, format, *args):
        print("%s %s" % (self.host or "-", format % args), flush=True)


def iiko(h, method, url, body):
    data = DATA["iiko"]
    if method == "POST" and url.path == "/api/v2/access_token":
        ask = json.loads(body or b"{}")
        known = any(a["appId"] == ask.get("appId") and a["appSecret"] == ask.get("appSecret") for a in data["apps"])
        if not known or ask.get("apiKey") not in data["apiKeys"]:
            return h.reply(401, {"errorDescription": "Unauthorized"})
        token = secrets.token_hex(16)
        TOKENS[token] = ask["apiKey"]
        return h.reply(200, {"correlationId": secrets.token_hex(8), "token": token})
    if method == "POST" and url.path == "/api/1/organizations":
        key = TOKENS.get(h.bearer())
        if key is None:
            return h.reply(401, {"errorDescription": "Unauthorized"})
        return h.reply(200, {"correlationId": secrets.token_hex(8), "organizations": data["apiKeys"][key]})
    h.reply(404, {"errorDescription": "Not found"})


def a1(text, sheet):
    """Rows and columns (1-based, inclusive) of an A1 range such as A1:B5, 1:500, A:B or B3."""
    rows, cols = sheet["rowCount"], sheet["columnCount"]
    if not text:
        return 1, rows, 1, cols
    parts = text.split(":")
    cells = [re.fullmatch(r"([A-Za-z]*)([0-9]*)", p) for p in parts]
    if len(parts) > 2 or not all(cells) or not all(c.group(1) or c.group(2) for c in cells):
        raise ValueError("Unable to parse range: " + text)
    first, last = cells[0], cells[-1]
    top = int(first.group(2)) if first.group(2) else 1
    left = column(first.group(1)) if first.group(1) else 1
    bottom = min(int(last.group(2)) if last.group(2) else rows, rows)
    right = min(column(last.group(1)) if last.group(1) else cols, cols)
    if top > bottom or left > right:
        raise ValueError("Range exceeds grid limits: " + text)
    return top, bottom, left, right


def sheets(h, method, url, body):
    data = DATA["google"]
    match = re.fullmatch(r"/v4/spreadsheets/([^/]+)(?:/values/(.+))?", url.path)
    if method != "GET" or not match:
        return h.reply(404, {"error": {"code": 404, "message": "Not found"}})
    if h.bearer() != data["token"]:
        return h.reply(401, {"error": {"code": 401, "message": "Request had invalid authentication credentials."}})
    book = data["spreadsheets"].get(unquote(match.group(1)))
    if book is None:
        return h.reply(404, {"error": {"code": 404, "message": "Requested entity was not found."}})
    if match.group(2) is None:
        listed = []
        for s in book:
            p = {"title": s["title"], "sheetType": s.get("sheetType", "GRID")}
            if p["sheetType"] == "GRID":
                p["gridProperties"] = {"rowCount": s["rowCount"], "columnCount": s["columnCount"]}
            listed.append({"properties": p})
        return h.reply(200, {"sheets": listed})
    text = unquote(match.group(2))
    quoted_title = re.fullmatch(r"'((?:[^']|'')+)'(?:!(.*))?", text)
    if quoted_title:
        title, cells = quoted_title.group(1).replace("''", "'"), quoted_title.group(2) or ""
    elif "!" in text:
        title, cells = text.split("!", 1)
    elif re.fullmatch(r"[A-Za-z]*[0-9]*(:[A-Za-z]*[0-9]*)?", text):
        title, cells = book[0]["title"], text
    else:
        title, cells = text, ""
    sheet = next((s for s in book if s["title"] == title), None)
    if sheet is None or sheet.get("sheetType", "GRID") != "GRID":
        return h.reply(400, {"error": {"code": 400, "message": "Unable to parse range: " + text}})
    top, bottom, left, right = a1(cells, sheet)
    values = [[str(v) for v in row[left - 1:right]] for row in grid(sheet)[top - 1:bottom]]
    for row in values:
        while row and row[-1] == "":
            row.pop()
    while values and not values[-1]:
        values.pop()
    answer = {"range": "%s!%s%d:%s%d" % (quoted(sheet["title"]), letters(left), top, letters(right), bottom), "majorDimension": "ROWS"}
    if values:
        answer["values"] = values
    h.reply(200, answer)


def tochka(h, method, url, body):
    data = DATA["tochka"]
    path = "/uapi/open-banking/v1.0/accounts"
    if method != "GET" or url.path != path:
        return h.reply(404, {"message": "Not found"})
    if h.bearer() != data["token"]:
        return h.reply(401, {"message": "Unauthorized"})
    size, accounts = data["pageSize"], data["accounts"]
    pages = max(1, -(-len(accounts) // size))
    page = int(parse_qs(url.query).get("page", ["1"])[0])
    if not 1 <= page <= pages:
        return h.reply(404, {"message": "No such page"})
    link = "https://enter.tochka.com" + path + "?page=%d"
    links = {"self": link % page}
    if page < pages:
        links["next"] = link % (page + 1)
    h.reply(200, {"Data": {"Account": accounts[(page - 1) * size:page * size]}, "Links": links, "Meta": {"totalPages": pages}})


def onec(h, method, url, body):
    data = DATA["onec"]
    if method != "GET" or url.path != data["path"].rstrip("/") + "/$metadata":
        return h.reply(404, "Not found", "text/plain")
    expected = base64.b64encode((data["login"] + ":" + data["password"]).encode()).decode()
    if h.headers.get("Authorization") != "Basic " + expected:
        return h.reply(401, "Unauthorized", "text/plain")
    sets = "".join('<EntitySet Name="%s" EntityType="StandardODATA.%s"/>' % (n, n) for n in data["entitySets"])
    h.reply(200, '<?xml version="1.0" encoding="UTF-8"?><edmx:Edmx xmlns:edmx="http://schemas.microsoft.com/ado/2007/06/edmx" Version="1.0">'
            '<edmx:DataServices><Schema xmlns="http://schemas.microsoft.com/ado/2009/11/edm" Namespace="StandardODATA">'
            '<EntityContainer Name="StandardODATA" IsDefaultEntityContainer="true">' + sets + "</EntityContainer></Schema></edmx:DataServices></edmx:Edmx>",
            "application/xml; charset=utf-8")


def origin(h, method, url, body):
    name = unquote(url.path).lstrip("/")
    file = os.path.realpath(os.path.join(ORIGIN, name))
    if method != "GET" or not file.startswith(os.path.realpath(ORIGIN) + os.sep) or not os.path.isfile(file):
        return h.reply(404, "Not found", "text/plain")
    with open(file, "rb") as f:
        h.reply(200, f.read(), "application/octet-stream")


SERVICES = {"api-ru.iiko.services": iiko, "sheets.googleapis.com": sheets, "enter.tochka.com": tochka,
            DATA["onec"]["host"]: onec, "almera-app.example": origin}


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    os.makedirs(CA, exist_ok=True)
    os.makedirs(ORIGIN, exist_ok=True)
    if not os.path.exists(os.path.join(CA, "ca.crt")):
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", "ca.key", "-out", "ca.crt", "-days", "3650", "-subj", "/CN=Almera stand-in CA")
        # Mono trusts the CA for this user once cert-sync has taken it.
        subprocess.run(["cert-sync", "--user", os.path.join(CA, "ca.crt")], check=False)
    port = int(os.environ.get("STUB_PORT", "3128"))
    print("stand-in services on http://127.0.0.1:%d" % port, flush=True)
    Server(("127.0.0.1", port), Handler).serve_forever()
