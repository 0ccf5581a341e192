"""Stand-in for SQL Server: speaks just enough TDS for SqlClient (PRELOGIN, LOGIN7, RPC with a
table-valued parameter). Each procedure call is appended as one JSON line to run/sqlserver.jsonl,
with the rows under the column names of the table type in sql/Insert_interactionAPIV2.sql (by
position, as SQL Server maps them). No SQL is run."""
import json, os, re, socketserver, struct, threading

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..")
RECORD = os.path.join(ROOT, "run", "sqlserver.jsonl")
lock = threading.Lock()


def table_type_columns():
    with open(os.path.join(ROOT, "sql", "Insert_interactionAPIV2.sql"), encoding="utf-8") as f:
        body = re.search(r"CREATE TYPE .*? AS TABLE \((.*?)\n\);", f.read(), re.S).group(1)
    return re.findall(r"^\s*(\w+)\s", body, re.M)


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(kind, status, count):
    return bytes([kind]) + struct.pack("<HHQ", status, 0, count)


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def num(self, fmt):
        return struct.unpack("<" + fmt, self.take(struct.calcsize(fmt)))[0]

    def text(self, chars):
        return self.take(2 * chars).decode("utf-16-le")

    def type_info(self):
        kind = self.num("B")
        if kind == 0xE7:  # nvarchar: max length, collation
            self.num("H"), self.take(5)
        elif kind == 0x26:  # intn: length
            self.num("B")
        else:
            raise ValueError("type 0x%02X is not supported" % kind)
        return kind

    def value(self, kind):
        if kind == 0x26:
            size = self.num("B")
            return int.from_bytes(self.take(size), "little", signed=True) if size else None
        if self.num("Q") == 0xFFFFFFFFFFFFFFFF:  # PLP NULL
            return None
        chunks = []
        while True:
            size = self.num("I")
            if not size:
                return b"".join(chunks).decode("utf-16-le")
            chunks.append(self.take(size))

    def table(self, names):
        for _ in range(3):  # database, schema and type name
            self.text(self.num("B"))
        kinds = []
        for _ in range(self.num("H")):
            self.num("I"), self.num("H")  # user type, flags
            kinds.append(self.type_info())
            self.text(self.num("B"))  # column name, sent empty
        self.num("B")  # 0x00 ends the metadata
        rows = []
        while self.num("B") == 0x01:
            rows.append({names[i]: self.value(k) for i, k in enumerate(kinds)})
        return rows


def rpc(payload, names):
    r = Reader(payload)
    r.take(r.num("I") - 4)  # ALL_HEADERS
    procedure = r.text(r.num("H"))
    r.num("H")  # option flags
    calls = []
    while r.pos < len(payload):
        parameter = r.text(r.num("B"))
        r.num("B")  # status flags
        if r.num("B") != 0xF3:
            raise ValueError("only table-valued parameters are supported")
        calls.append({"procedure": procedure, "parameter": parameter, "rows": r.table(names)})
    return calls


class Handler(socketserver.BaseRequestHandler):
    def read(self, n):
        data = b""
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                raise EOFError
            data += part
        return data

    def message(self):
        payload = b""
        while True:
            kind, status, length = struct.unpack(">BBH", self.read(8)[:4])
            payload += self.read(length - 8)
            if status & 0x01:
                return kind, payload

    def send(self, body):
        self.request.sendall(struct.pack(">BBHHBB", 0x04, 0x01, len(body) + 8, 0, 1, 0) + body)

    def handle(self):
        names = table_type_columns()
        try:
            while True:
                kind, payload = self.message()
                if kind == 0x12:  # PRELOGIN: version, no encryption
                    self.send(bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF]) + bytes([16, 0, 0, 0, 0, 0, 2]))
                elif kind == 0x10:  # LOGIN7: any login is accepted
                    name = "SQL stand-in".encode("utf-16-le")
                    ack = bytes([1, 0x74, 0, 0, 4, len(name) // 2]) + name + bytes([16, 0, 0, 0])
                    self.send(token(0xE3, bytes([7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0])) + token(0xAD, ack) + done(0xFD, 0, 0))
                elif kind == 0x03:
                    calls = rpc(payload, names)
                    with lock, open(RECORD, "a", encoding="utf-8") as f:
                        for call in calls:
                            f.write(json.dumps(call) + "\n")
                    count = sum(len(c["rows"]) for c in calls)
                    self.send(done(0xFF, 0x10, count) + b"\x79" + struct.pack("<i", 0) + done(0xFE, 0, 0))
                else:
                    self.send(done(0xFD, 0, 0))
        except EOFError:
            pass


if __name__ == "__main__":
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer(("127.0.0.1", 1433), Handler).serve_forever()
