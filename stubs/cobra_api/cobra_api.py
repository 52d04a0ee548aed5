#!/usr/bin/env python3
"""Stand-in for the BriteVex Cobra web collection service (the REST API that SoldeRex.ApiInvoke calls).

Serves on 127.0.0.1 only. Its whole state is a folder of XML files (see README.md beside this file), read at each
request: what a GET serves is what the folder holds, and what arrives is written back there.

    python3 stubs/cobra_api/cobra_api.py --data DIR [--port 18080] [--prefix cobrasync]
"""
import argparse, os, secrets, threading, urllib.parse, email.parser, email.policy
import xml.etree.ElementTree as ET
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

LOCK = threading.Lock()
TOKENS = {}  # access token -> rfc

# endpoint -> (pending file, response root of its PUT)
PENDING = {
    "/api/v1/payments": ("payments.xml", "PaymentsResponse"),
    "/api/v1/payments/edited": ("payments_edited.xml", "PaymentsResponse"),
    "/api/v1/payments/delete": ("payments_delete.xml", "PaymentsDeleteResponse"),
    "/api/v1/payments/sign": ("payments_sign.xml", "PaymentsResponse"),
    "/api/v1/payments/cancel": ("payments_cancel.xml", "PaymentsCancelResponse"),
}
UPLOADS = {
    "/api/v1/concepts": "ConceptsResponse", "/api/v1/customers": "CustomersResponse",
    "/api/v1/agents": "AgentsResponse", "/api/v1/accounts": "AccountsResponse",
    "/api/v1/documents": "DocumentsResponse", "/api/v1/cfdi": "CfdiResponse",
}


def load(path, root):
    if os.path.exists(path):
        return ET.parse(path)
    return ET.ElementTree(ET.Element(root))


def save(tree, path):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    tree.write(path, encoding="utf-8", xml_declaration=True)


def reply(root, **values):
    el = ET.Element(root)
    for k, v in values.items():
        ET.SubElement(el, k).text = str(v)
    return ET.tostring(el, encoding="unicode")


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        print("%s %s" % (self.command, self.path), flush=True)

    def send(self, status, body=""):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n else b""

    def form(self, raw):
        ctype = self.headers.get("Content-Type", "")
        if ctype.startswith("multipart/") and "boundary=" in ctype:
            msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
                b"Content-Type: " + ctype.encode() + b"\r\n\r\n" + raw)
            return {p.get_param("name", header="content-disposition"): p.get_content().strip()
                    for p in msg.iter_parts()}
        return {k: v[0] for k, v in urllib.parse.parse_qs(raw.decode("utf-8")).items()}

    def company(self, rfc):
        tree = load(os.path.join(DATA, "companies.xml"), "Companies")
        for c in tree.getroot().findall("Company"):
            if c.get("rfc") == rfc:
                return tree, c
        return tree, None

    def do_GET(self): self.handle_any()
    def do_POST(self): self.handle_any()
    def do_PUT(self): self.handle_any()

    def handle_any(self):
        path = urllib.parse.urlparse(self.path).path
        if not path.startswith(PREFIX):
            return self.send(404, reply("Error", UserMessage="Not Found"))
        path = path[len(PREFIX):]
        raw = self.body()
        with LOCK:
            if path == "/oauth/token":
                return self.token(self.form(raw))
            auth = (self.headers.get("Authorization") or "").split(" ")
            rfc = TOKENS.get(auth[-1]) if len(auth) == 2 and auth[0] == "Bearer" else None
            if rfc is None:
                return self.send(401, reply("Error", UserMessage="Token no valido."))
            folder = os.path.join(DATA, rfc)
            if path == "/api/v1/validateCompany":
                sent = ET.fromstring(raw).findtext("Rfc")
                save(ET.ElementTree(ET.fromstring(raw)), os.path.join(folder, "received", "validateCompany.xml"))
                if sent != rfc:
                    return self.send(403, reply("Error", UserMessage="La empresa no corresponde a la licencia."))
                return self.send(200, reply("ValidateCompanyResponse", Success=1))
            if path == "/api/v1/synchronizations":
                return self.synchronizations(rfc, self.form(raw).get("start"))
            if path in UPLOADS and self.command == "POST":
                return self.upload(folder, path, ET.fromstring(raw))
            if path in PENDING and self.command == "GET":
                return self.send(200, ET.tostring(load(os.path.join(folder, PENDING[path][0]), "Pagos").getroot(), encoding="unicode"))
            if path in PENDING and self.command == "PUT":
                return self.result(folder, path, ET.fromstring(raw))
            if path == "/api/v1/force/byDateRange" and self.command == "GET":
                tree = load(os.path.join(folder, "force_bydate.xml"), "DateRange")
                if tree.getroot().find("Sync") is None:
                    ET.SubElement(tree.getroot(), "Sync").text = "0"
                return self.send(200, ET.tostring(tree.getroot(), encoding="unicode"))
            if path == "/api/v1/force/documents" and self.command == "GET":
                return self.send(200, ET.tostring(load(os.path.join(folder, "force_documents.xml"), "Documentos").getroot(), encoding="unicode"))
            if path == "/api/v1/force/documents" and self.command == "POST":
                # The documents that the sync could not mark; those it marked are served no more.
                save(ET.ElementTree(ET.fromstring(raw)), os.path.join(folder, "received", "force_notified.xml"))
                pending = os.path.join(folder, "force_documents.xml")
                if os.path.exists(pending):
                    os.remove(pending)
                return self.send(200, reply("DocumentsResponse", Success=1))
            return self.send(404, reply("Error", UserMessage="Not Found"))

    def token(self, form):
        tree, company = self.company(form.get("rfc"))
        if (form.get("grant_type") != "password" or form.get("client_id") != CLIENT_ID
                or form.get("client_secret") != CLIENT_SECRET or company is None
                or company.get("licence") != form.get("license")):
            return self.send(401, reply("Error", UserMessage="Licencia o RFC no validos."))
        token = secrets.token_hex(16)
        TOKENS[token] = company.get("rfc")
        return self.send(200, reply("TokenResponse", TokenType="Bearer", AccessToken=token))

    def synchronizations(self, rfc, start):
        tree, company = self.company(rfc)
        if not company.get("syncId"):
            ids = [int(c.get("syncId") or 0) for c in tree.getroot().findall("Company")]
            company.set("syncId", str(max(ids) + 1))
        status = company.get("status", "0")
        if start == "2":
            if status != "1":
                return self.send(200, reply("SyncronizationsResponse", Success=0, Message="No hay primera carga por comprometer."))
            company.set("status", "2")
            status = "2"
        save(tree, os.path.join(DATA, "companies.xml"))
        return self.send(200, reply("SyncronizationsResponse", Success=1, Status=status, SyncId=company.get("syncId")))

    def upload(self, folder, path, sent):
        name = path.rsplit("/", 1)[1]
        target = os.path.join(folder, "received", name + ".xml")
        # A CFDI is kept whole; other uploads keep their rows, a document sent again replacing the one before.
        items = [sent] if name == "cfdi" else list(sent)
        tree = load(target, "Cfdis" if name == "cfdi" else sent.tag)
        root = tree.getroot()
        for item in items:
            if name == "documents":
                for old in root.findall(item.tag):
                    if old.findtext("DocumentoId") == item.findtext("DocumentoId"):
                        root.remove(old)
            root.append(item)
        save(tree, target)
        return self.send(200, reply(UPLOADS[path], Success=1))

    def result(self, folder, path, sent):
        pending_file, response = PENDING[path]
        results = load(os.path.join(folder, "received", "results_" + pending_file), "Resultados")
        results.getroot().append(sent)
        save(results, os.path.join(folder, "received", "results_" + pending_file))
        pago = sent.find("Pago")
        key = "PagoId" if pago.findtext("PagoId") else "DocumentoId"
        # New and edited payments are both answered on /payments.
        names = ["payments.xml", "payments_edited.xml"] if path == "/api/v1/payments" else [pending_file]
        for name in names:
            target = os.path.join(folder, name)
            if not os.path.exists(target):
                continue
            tree = ET.parse(target)
            for item in list(tree.getroot()):
                if item.findtext(key) == pago.findtext(key):
                    tree.getroot().remove(item)
            save(tree, target)
        return self.send(200, reply(response, Success=1))


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--data", required=True)
    parser.add_argument("--port", type=int, default=18080)
    parser.add_argument("--prefix", default="cobrasync")
    parser.add_argument("--client-id", default="cobrasync-client")
    parser.add_argument("--client-secret", default="cobrasync-secret")
    a = parser.parse_args()
    DATA, PREFIX, CLIENT_ID, CLIENT_SECRET = a.data, ("/" + a.prefix).rstrip("/"), a.client_id, a.client_secret
    os.makedirs(DATA, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print("cobra_api on 127.0.0.1:%d, data in %s" % (a.port, DATA), flush=True)
    server.serve_forever()
