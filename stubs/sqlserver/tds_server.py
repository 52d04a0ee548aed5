#!/usr/bin/env python3
"""Stand-in for SQL Server: a small TDS 7.4 server on 127.0.0.1 that runs the project's T-SQL on SQLite files.

One SQLite file per SQL Server database (<data>/<name>.db); master.dbo.sysdatabases lists those files. Only the
T-SQL forms that the project's SQL uses are translated. It also answers the SQL Server Browser (UDP 1434) on the
loopback with its instance and port.

    python3 stubs/sqlserver/tds_server.py --data DIR [--port 1433] [--user sa] [--password PWD]
"""
import argparse, datetime, glob, os, re, socketserver, sqlite3, struct, threading

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
INSTANCE = "MSSQLSERVER"


def us(text):  # 2-byte char count + UCS-2
    data = text.encode("utf-16-le")
    return struct.pack("<H", len(data) // 2) + data


def b(text):  # 1-byte char count + UCS-2
    data = text.encode("utf-16-le")
    return bytes([len(data) // 2]) + data


def done(token, status, count, curcmd=0xC1):
    return struct.pack("<BHHQ", token, status, curcmd, count)


def error(number, message, severity=16, state=1):
    body = struct.pack("<IBB", number, state, severity) + us(message) + b("COBRASQL") + b("") + struct.pack("<I", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body


def envchange(kind, new, old):
    body = bytes([kind]) + b(new) + b(old)
    return struct.pack("<BH", 0xE3, len(body)) + body


# ---- T-SQL to SQLite -------------------------------------------------------------------------------------------
def t_format(value, fmt):
    if value is None:
        return None
    text = str(value)
    if fmt == "yyyy-MM-dd":
        return text[:10]
    return text


def t_concat(*values):
    return "".join("" if v is None else (str(int(v)) if isinstance(v, float) and v.is_integer() else str(v)) for v in values)


def t_len(value):
    return None if value is None else len(str(value).rstrip(" "))


def split_quoted(sql):
    """Yields (is_quoted, text) parts so that rewrites touch only the SQL outside string literals."""
    return [(i % 2 == 1, part) for i, part in enumerate(re.split(r"('(?:[^']|'')*')", sql))]


DB_REF = re.compile(r"(?:\[([^\]]+)\]|\b(\w+))\.dbo\.", re.I)


def translate(sql):
    dbs = []
    out = []
    for quoted, part in split_quoted(sql):
        if not quoted:
            part = re.sub(r"SET\s+TRANSACTION\s+ISOLATION\s+LEVEL\s+READ\s+UNCOMMITTED\s*;", " ", part, flags=re.I)
            def db(m):
                name = m.group(1) or m.group(2)
                dbs.append(name)
                return '"%s".' % name
            part = DB_REF.sub(db, part)
            part = re.sub(r"\bISNULL\s*\(", "IFNULL(", part, flags=re.I)
            part = re.sub(r"(?<![\w.@\"])(\d+(?:\.\d+)?)(?=[A-Za-z_])", r"\1 ", part)  # '=3ORDER BY' as SQL Server reads it
        out.append(part)
    return "".join(out), dbs


class Session:
    def __init__(self, data):
        self.data = data
        self.db = sqlite3.connect(":memory:", timeout=30, isolation_level=None, check_same_thread=False)
        self.db.create_function("FORMAT", 2, t_format)
        self.db.create_function("CONCAT", -1, t_concat)
        self.db.create_function("LEN", 1, t_len)
        self.attached = set()

    def attach(self, name):
        key = name.lower()
        if key == "master":
            if key not in self.attached:
                self.db.execute("ATTACH DATABASE ':memory:' AS master")
                self.db.execute("CREATE TABLE master.sysdatabases (name TEXT, dbid INTEGER)")
            self.db.execute("DELETE FROM master.sysdatabases")
            names = ["master"] + sorted(os.path.basename(f)[:-3] for f in glob.glob(os.path.join(self.data, "*.db")))
            self.db.executemany("INSERT INTO master.sysdatabases VALUES (?, ?)", [(n, i + 1) for i, n in enumerate(names)])
        elif key not in self.attached:
            path = os.path.join(self.data, name + ".db")
            if not os.path.exists(path):
                raise sqlite3.OperationalError("Database '%s' does not exist. Make sure that the name is entered correctly." % name)
            self.db.execute('ATTACH DATABASE ? AS "%s"' % name, (path,))
        self.attached.add(key)

    def run(self, sql, params):
        try:
            return self.run_attached(sql, params)
        finally:
            # A database file may be replaced between two requests of a pooled connection: attach anew each time.
            for name in self.attached - {"master"}:
                self.db.execute('DETACH DATABASE "%s"' % name)
            self.attached &= {"master"}

    def run_attached(self, sql, params):
        text, dbs = translate(sql)
        for name in dbs:
            self.attach(name)
        statements = [s for s in split_statements(text) if s.strip()]
        results = []
        for statement in statements:
            cur = self.db.execute(statement, params if re.search(r"@\w", statement) else ())
            if cur.description:
                results.append(([d[0] for d in cur.description], cur.fetchall()))
            else:
                results.append((None, cur.rowcount))
        return results


def split_statements(sql):
    parts, current = [], ""
    for quoted, part in split_quoted(sql):
        if quoted:
            current += part
            continue
        pieces = part.split(";")
        current += pieces[0]
        for piece in pieces[1:]:
            parts.append(current)
            current = piece
    parts.append(current)
    return parts


# ---- result encoding -----------------------------------------------------------------------------------------------
def column_kind(rows, i):
    kind = None
    for row in rows:
        v = row[i]
        if v is None:
            continue
        if isinstance(v, int):
            if kind in (None, "int"):
                kind = "int" if -2**31 <= v < 2**31 else "bigint"
        elif isinstance(v, float):
            if kind != "text":
                kind = "float"
        else:
            kind = "text"
    return kind or "text"


def result_set(names, rows):
    kinds = [column_kind(rows, i) for i in range(len(names))]
    out = bytearray(struct.pack("<BH", 0x81, len(names)))
    for name, kind in zip(names, kinds):
        out += struct.pack("<IH", 0, 0x0001)
        if kind == "int":
            out += bytes([0x26, 4])
        elif kind == "bigint":
            out += bytes([0x26, 8])
        elif kind == "float":
            out += bytes([0x6D, 8])
        else:
            out += bytes([0xE7]) + struct.pack("<H", 8000) + COLLATION
        out += b(name)
    for row in rows:
        out.append(0xD1)
        for v, kind in zip(row, kinds):
            if v is None:
                out += b"\x00" if kind != "text" else b"\xff\xff"
            elif kind == "int":
                out += b"\x04" + struct.pack("<i", int(v))
            elif kind == "bigint":
                out += b"\x08" + struct.pack("<q", int(v))
            elif kind == "float":
                out += b"\x08" + struct.pack("<d", float(v))
            else:
                data = (v.decode("latin-1") if isinstance(v, bytes) else str(v)).encode("utf-16-le")[:8000]
                out += struct.pack("<H", len(data)) + data
    return bytes(out)


# ---- request decoding ----------------------------------------------------------------------------------------------
class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        v = self.data[self.pos:self.pos + n]
        self.pos += n
        return v

    def u8(self): return self.take(1)[0]
    def u16(self): return struct.unpack("<H", self.take(2))[0]
    def u32(self): return struct.unpack("<I", self.take(4))[0]

    def plp(self):
        total = struct.unpack("<Q", self.take(8))[0]
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        out = b""
        while True:
            n = self.u32()
            if n == 0:
                return out
            out += self.take(n)

    def value(self):
        """Reads a TYPE_INFO and its value as sent by SqlClient; returns a Python value for SQLite."""
        t = self.u8()
        if t in (0x26, 0x6D, 0x68, 0x6F, 0x6E):  # INTN FLTN BITN DATETIMN MONEYN
            self.u8()
            n = self.u8()
            raw = self.take(n)
            if n == 0:
                return None
            if t == 0x26:
                return int.from_bytes(raw, "little", signed=True)
            if t == 0x68:
                return raw[0]
            if t == 0x6D:
                return struct.unpack("<d" if n == 8 else "<f", raw)[0]
            if t == 0x6E:
                v = int.from_bytes(raw[4:] + raw[:4], "little", signed=True) if n == 8 else int.from_bytes(raw, "little", signed=True)
                return v / 10000.0
            days, ticks = struct.unpack("<iI", raw)
            return (datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, seconds=ticks / 300.0)).strftime("%Y-%m-%d %H:%M:%S")
        if t in (0x6A, 0x6C):  # DECIMALN NUMERICN
            self.u8(); _, scale = self.u8(), self.u8()
            n = self.u8()
            if n == 0:
                return None
            raw = self.take(n)
            v = int.from_bytes(raw[1:], "little") / (10 ** scale)
            return v if raw[0] else -v
        if t in (0x2A, 0x28):  # DATETIME2N DATEN
            scale = self.u8() if t == 0x2A else 0
            n = self.u8()
            if n == 0:
                return None
            raw = self.take(n)
            date = datetime.date(1, 1, 1) + datetime.timedelta(days=int.from_bytes(raw[-3:], "little"))
            seconds = int.from_bytes(raw[:-3], "little") / (10 ** scale) if t == 0x2A else 0
            return (datetime.datetime.combine(date, datetime.time()) + datetime.timedelta(seconds=seconds)).strftime("%Y-%m-%d %H:%M:%S")
        if t in (0xE7, 0xEF, 0xA7, 0xAF, 0xA5, 0xAD):  # NVARCHAR NCHAR VARCHAR CHAR VARBINARY BINARY
            maxlen = self.u16()
            if t in (0xE7, 0xEF, 0xA7, 0xAF):
                self.take(5)
            raw = self.plp() if maxlen == 0xFFFF else None
            if maxlen != 0xFFFF:
                n = self.u16()
                raw = None if n == 0xFFFF else self.take(n)
            if raw is None:
                return None
            return raw.decode("utf-16-le") if t in (0xE7, 0xEF) else raw.decode("latin-1") if t in (0xA7, 0xAF) else raw
        if t in (0x63, 0x23):  # NTEXT TEXT
            self.u32(); self.take(5)
            n = self.u8()
            if n == 0:
                return None
            self.take(n + 8)
            raw = self.take(self.u32())
            return raw.decode("utf-16-le" if t == 0x63 else "latin-1")
        raise ValueError("tipo TDS no soportado 0x%02X" % t)


def skip_all_headers(data):
    return struct.unpack("<I", data[:4])[0]


# ---- connection -----------------------------------------------------------------------------------------------------
class Handler(socketserver.BaseRequestHandler):
    def recv_message(self):
        kind, payload = None, b""
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, None
            kind, status, length = header[0], header[1], struct.unpack(">H", header[2:4])[0]
            payload += self.recv_exact(length - 8)
            if status & 0x01:
                return kind, payload

    def recv_exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send_message(self, payload, kind=0x04):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for i, chunk in enumerate(chunks):
            last = i == len(chunks) - 1
            self.request.sendall(struct.pack(">BBHHBB", kind, 1 if last else 0, len(chunk) + 8, 0, (i + 1) % 256, 0) + chunk)

    def handle(self):
        self.packet_size = 4096
        self.session = Session(SETTINGS.data)
        while True:
            kind, payload = self.recv_message()
            if kind is None:
                return
            if kind == 0x12:
                self.prelogin()
            elif kind == 0x10:
                if not self.login(payload):
                    return
            elif kind == 0x01:
                text = payload[skip_all_headers(payload):].decode("utf-16-le")
                self.send_message(self.execute(text, {}, 0xFD))
            elif kind == 0x03:
                self.send_message(self.rpc(payload))
            elif kind == 0x06:
                self.send_message(done(0xFD, 0x0020, 0))
            elif kind == 0x0E:
                self.send_message(done(0xFD, 0, 0))

    def prelogin(self):
        options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b"\x02"), (0x02, b"\x00"), (0x03, b""), (0x04, b"\x00")]
        offset = len(options) * 5 + 1
        head, body = b"", b""
        for token, data in options:
            head += struct.pack(">BHH", token, offset + len(body), len(data))
            body += data
        self.send_message(head + b"\xff" + body)

    def login(self, p):
        def field(at):
            off, n = struct.unpack("<HH", p[at:at + 4])
            return p[off:off + n * 2]
        self.packet_size = max(512, min(struct.unpack("<I", p[8:12])[0], 32767))
        user = field(40).decode("utf-16-le")
        password = bytes(((c ^ 0xA5) << 4 & 0xF0) | ((c ^ 0xA5) >> 4) for c in field(44)).decode("utf-16-le")
        if user != SETTINGS.user or password != SETTINGS.password:
            self.send_message(error(18456, "Login failed for user '%s'." % user, 14) + done(0xFD, 0x0002, 0, 0))
            return False
        ack = bytes([1]) + bytes([0x74, 0, 0, 0x04]) + b("Microsoft SQL Server") + bytes([15, 0, 0x07, 0xD0])
        collation = bytes([7, 5]) + COLLATION + b"\x00"
        self.send_message(envchange(1, "master", "master") + struct.pack("<BH", 0xE3, len(collation)) + collation + envchange(4, str(self.packet_size), str(self.packet_size))
                          + struct.pack("<BH", 0xAD, len(ack)) + ack + done(0xFD, 0, 0, 0))
        return True

    def rpc(self, p):
        r = Reader(p, skip_all_headers(p))
        n = r.u16()
        if n == 0xFFFF:
            proc = r.u16()
            name = {10: "sp_executesql"}.get(proc, str(proc))
        else:
            name = r.take(n * 2).decode("utf-16-le")
        r.u16()
        args = []
        while r.pos < len(p):
            pname = r.take(r.u8() * 2).decode("utf-16-le")
            r.u8()
            args.append((pname, r.value()))
        if name.lower() != "sp_executesql":
            return error(2812, "Could not find stored procedure '%s'." % name) + done(0xFE, 0x0002, 0, 0xE0)
        params = {k.lstrip("@"): v for k, v in args[2:]}
        return self.execute(args[0][1], params, 0xFF) + struct.pack("<Bi", 0x79, 0) + done(0xFE, 0, 0, 0xE0)

    def execute(self, sql, params, token):
        try:
            results = self.session.run(sql, params)
        except Exception as ex:
            print("error: %s\n%s" % (ex, sql), flush=True)
            return error(50000, str(ex)) + done(token, 0x0002, 0)
        out = b""
        for i, (names, rows) in enumerate(results):
            more = 0x0001 if i < len(results) - 1 or token == 0xFF else 0
            if names is None:
                out += done(token, 0x0010 | more, max(rows, 0), 0xC3)
            else:
                out += result_set(names, rows) + done(token, 0x0010 | more, len(rows))
        return out or done(token, 0, 0)


class Browser(socketserver.BaseRequestHandler):
    def handle(self):
        data, sock = self.request
        if data[:1] in (b"\x02", b"\x03", b"\x04"):
            text = "ServerName;%s;InstanceName;%s;IsClustered;No;Version;15.0.2000.5;tcp;%d;;" % (
                "127.0.0.1", INSTANCE, SETTINGS.port)
            sock.sendto(b"\x05" + struct.pack("<H", len(text)) + text.encode("ascii"), self.client_address)


def new_company(a):
    here = os.path.dirname(os.path.abspath(__file__))
    admin = sqlite3.connect(os.path.join(a.data, "CompacWAdmin.db"))
    admin.executescript(open(os.path.join(here, "admin.sql")).read())
    path = a.path or "C:\\Compac\\Empresas\\" + a.new_company
    target = os.path.join(a.data, a.new_company + ".db")
    for old in (target, target + "-wal", target + "-shm"):
        if os.path.exists(old):
            os.remove(old)
    db = sqlite3.connect(target)
    db.executescript(open(os.path.join(here, "company.sql")).read())
    db.execute("PRAGMA journal_mode=WAL")
    cid = admin.execute("SELECT COALESCE(MAX(CIDEMPRESA), 1) + 1 FROM Empresas").fetchone()[0]
    admin.execute("DELETE FROM Empresas WHERE CRUTADATOS = ?", (path,))
    admin.execute("INSERT INTO Empresas (CIDEMPRESA, CNOMBREEMPRESA, CRUTADATOS, CRUTARESPALDOS) VALUES (?, ?, ?, '')", (cid, a.name, path))
    db.execute("INSERT INTO admParametros VALUES (?, ?, ?, ?)", (cid, a.name, a.rfc, a.cert_password))
    admin.commit()
    db.commit()
    print("%s: id %d, CRUTADATOS %s" % (a.new_company, cid, path))


class Server(socketserver.ThreadingMixIn, socketserver.TCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--data", required=True)
    parser.add_argument("--port", type=int, default=1433)
    parser.add_argument("--browser-port", type=int, default=1434)
    parser.add_argument("--user", default="sa")
    parser.add_argument("--password", default="Sql#Clave1")
    parser.add_argument("--new-company", metavar="DATABASE", help="create a company database and its CompacWAdmin row, then exit")
    parser.add_argument("--name", default="")
    parser.add_argument("--rfc", default="")
    parser.add_argument("--path", default="", help="CRUTADATOS; by default C:\\Compac\\Empresas\\<database>")
    parser.add_argument("--cert-password", default="", help="the certificate password the SDK stand-in checks when stamping")
    SETTINGS = parser.parse_args()
    os.makedirs(SETTINGS.data, exist_ok=True)
    if SETTINGS.new_company:
        new_company(SETTINGS)
        raise SystemExit(0)
    try:
        browser = socketserver.ThreadingUDPServer(("127.0.0.1", SETTINGS.browser_port), Browser)
        threading.Thread(target=browser.serve_forever, daemon=True).start()
    except OSError as ex:
        print("browser: %s" % ex, flush=True)
    print("tds_server on 127.0.0.1:%d, data in %s" % (SETTINGS.port, SETTINGS.data), flush=True)
    Server(("127.0.0.1", SETTINGS.port), Handler).serve_forever()
