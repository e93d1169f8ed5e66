#!/usr/bin/env python3
"""Stand-in for SQL Server, for running and testing LogTrans's database jobs on a machine without
one. It is not SQL Server: it listens on 127.0.0.1, speaks just enough of the TDS protocol for
System.Data.SqlClient as Asc3DbOutput uses it (PRELOGIN without encryption, LOGIN7 with a SQL
login, SQL batches and sp_executesql calls), and runs the statements in a SQLite file that it
creates from the schema file on its first start. No result sets are returned, only row counts.

    python3 stubs/tds_server.py --port 14330 --db events.sqlite \
        --schema src/LogTranslator/Schema.sql --user logtrans --password secret
"""
import argparse
import datetime
import os
import socketserver
import sqlite3
import struct

# Packet types
SQL_BATCH, RPC, TABULAR_RESULT, ATTENTION, LOGIN7, PRELOGIN = 0x01, 0x03, 0x04, 0x06, 0x10, 0x12
# DONE status bits
DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x02, 0x10, 0x20
PACKET_SIZE = 4096
SP_EXECUTESQL = 10
# SQL_Latin1_General_CP1_CI_AS
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(kind=0xFD, status=0, cmd=0, count=0):
    return struct.pack("<BHHQ", kind, status, cmd, count)


def error(number, message, severity=16):
    body = struct.pack("<iBB", number, 1, severity) + us_varchar(message)
    return token(0xAA, body + b_varchar("tds_server") + b_varchar("") + struct.pack("<i", 1))


def env_change(kind, new, old):
    return token(0xE3, bytes([kind]) + new + old)


class Reader:
    """Reads the little-endian fields of a message body."""

    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, size):
        chunk = self.data[self.pos:self.pos + size]
        if len(chunk) < size:
            raise ValueError("message ends early")
        self.pos += size
        return chunk

    def unpack(self, fmt):
        return struct.unpack("<" + fmt, self.take(struct.calcsize("<" + fmt)))[0]

    def text(self, chars):
        return self.take(2 * chars).decode("utf-16-le")

    def skip_all_headers(self):
        self.take(self.unpack("I") - 4)

    def plp(self):
        if self.unpack("Q") == 0xFFFFFFFFFFFFFFFF:
            return None
        parts = []
        while True:
            size = self.unpack("I")
            if size == 0:
                return b"".join(parts)
            parts.append(self.take(size))

    def param_value(self):
        """Reads TYPE_INFO and the value of one RPC parameter."""
        kind = self.unpack("B")
        if kind in (0xE7, 0xEF, 0xA7, 0xAF):  # NVARCHAR, NCHAR, VARCHAR, CHAR
            max_len = self.unpack("H")
            self.take(5)  # collation
            if max_len == 0xFFFF:
                raw = self.plp()
            else:
                size = self.unpack("H")
                raw = None if size == 0xFFFF else self.take(size)
            if raw is None:
                return None
            return raw.decode("utf-16-le" if kind in (0xE7, 0xEF) else "latin-1")
        if kind == 0x26:  # INTN
            self.unpack("B")
            size = self.unpack("B")
            return None if size == 0 else int.from_bytes(self.take(size), "little", signed=size > 1)
        if kind == 0x6F:  # DATETIMN
            self.unpack("B")
            size = self.unpack("B")
            if size == 0:
                return None
            if size == 4:
                days, minutes = self.unpack("H"), self.unpack("H")
                delta = datetime.timedelta(days=days, minutes=minutes)
            else:
                days, ticks = self.unpack("i"), self.unpack("I")
                delta = datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
            return (datetime.datetime(1900, 1, 1) + delta).isoformat(" ", "milliseconds")
        raise ValueError("parameter type 0x%02X is not supported" % kind)


class TdsHandler(socketserver.BaseRequestHandler):
    def setup(self):
        self.db = None
        self.packet_id = 0

    def finish(self):
        if self.db is not None:
            self.db.close()

    def receive(self):
        """Returns (type, body) of the next message, joined from its packets, or None at the end."""
        body = b""
        while True:
            header = self.read_exact(8)
            data = header and self.read_exact(struct.unpack(">H", header[2:4])[0] - 8)
            if data is None:
                return None
            body += data
            if header[1] & 0x01:
                return header[0], body

    def read_exact(self, size):
        data = b""
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload):
        chunk = PACKET_SIZE - 8
        for start in range(0, max(len(payload), 1), chunk):
            part = payload[start:start + chunk]
            last = start + chunk >= len(payload)
            self.packet_id = (self.packet_id + 1) % 256
            header = struct.pack(">BBHHBB", TABULAR_RESULT, 1 if last else 0, len(part) + 8, 0, self.packet_id, 0)
            self.request.sendall(header + part)

    def handle(self):
        while True:
            message = self.receive()
            if message is None:
                return
            kind, body = message
            if kind == PRELOGIN:
                self.send(self.prelogin())
            elif kind == LOGIN7:
                reply, accepted = self.login(body)
                self.send(reply)
                if not accepted:
                    return
            elif self.db is None:
                return
            elif kind == SQL_BATCH:
                reader = Reader(body)
                reader.skip_all_headers()
                sql = body[reader.pos:].decode("utf-16-le")
                self.send(self.execute(sql, {}, 0xFD))
            elif kind == RPC:
                self.send(self.rpc(body))
            elif kind == ATTENTION:
                self.send(done(status=DONE_ATTN))
            else:
                self.send(error(40000, "Request type 0x%02X is not supported" % kind) + done(status=DONE_ERROR))

    def prelogin(self):
        options = [(0x00, bytes([11, 0, 0x0C, 0x38, 0, 0])),  # version 11.0.3128
                   (0x01, bytes([0x02])),                     # encryption not supported
                   (0x02, b"\x00"), (0x03, b""), (0x04, b"\x00")]
        offset = 5 * len(options) + 1
        head, data = b"", b""
        for option, value in options:
            head += struct.pack(">BHH", option, offset + len(data), len(value))
            data += value
        return head + b"\xFF" + data

    def login(self, body):
        def field(position, decode=None):
            offset, chars = struct.unpack("<HH", body[position:position + 4])
            raw = body[offset:offset + 2 * chars]
            if decode:
                raw = bytes(decode(b) for b in raw)
            return raw.decode("utf-16-le")

        user = field(40)
        password = field(44, lambda b: ((b ^ 0xA5) << 4 & 0xF0) | ((b ^ 0xA5) >> 4))
        database = field(68) or "master"
        if user != self.server.user or password != self.server.password:
            return error(18456, "Login failed for user '%s'." % user, 14) + done(status=DONE_ERROR), False

        self.db = sqlite3.connect(self.server.db_path, isolation_level=None)
        name = "LogTrans SQL stand-in"
        ack = struct.pack("<B", 1) + bytes([0x74, 0, 0, 0x04]) + b_varchar(name) + bytes([11, 0, 0x0C, 0x38])
        reply = (env_change(1, b_varchar(database), b_varchar("master"))
                 + env_change(7, bytes([len(COLLATION)]) + COLLATION, b"\x00")
                 + env_change(4, b_varchar(str(PACKET_SIZE)), b_varchar(str(PACKET_SIZE)))
                 + token(0xAD, ack) + done())
        return reply, True

    def rpc(self, body):
        try:
            reader = Reader(body)
            reader.skip_all_headers()
            name_length = reader.unpack("H")
            proc = reader.unpack("H") if name_length == 0xFFFF else reader.text(name_length)
            if proc not in (SP_EXECUTESQL, "sp_executesql"):
                raise ValueError("Could not find stored procedure '%s'." % proc)
            reader.unpack("H")  # option flags
            values = []
            while reader.pos < len(body):
                name = reader.text(reader.unpack("B"))
                reader.unpack("B")  # status flags
                values.append((name, reader.param_value()))
        except ValueError as ex:
            return error(2812, str(ex)) + done(0xFE, DONE_ERROR)
        sql = values[0][1]
        params = {name.lstrip("@"): value for name, value in values[2:]}
        reply = self.execute(sql, params, 0xFF)
        failed = DONE_ERROR if reply.startswith(b"\xAA") else 0
        return reply + struct.pack("<Bi", 0x79, 0) + done(0xFE, failed, 0xE0)

    def execute(self, sql, params, done_kind):
        """Runs one statement in SQLite; answers a DONE token with the row count, or an error."""
        try:
            count = self.db.execute(sql, params).rowcount
        except sqlite3.Error as ex:
            return error(50000, str(ex)) + done(done_kind, DONE_ERROR)
        if count < 0:
            return done(done_kind)
        return done(done_kind, DONE_COUNT, 0xC3, count)


class TdsServer(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    parser = argparse.ArgumentParser(description="SQL Server stand-in on SQLite")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--db", required=True, help="SQLite file; created from --schema when missing")
    parser.add_argument("--schema", required=True, help="SQL file that creates the tables")
    parser.add_argument("--user", required=True)
    parser.add_argument("--password", required=True)
    args = parser.parse_args()

    if not os.path.exists(args.db):
        with open(args.schema) as schema, sqlite3.connect(args.db) as db:
            db.executescript(schema.read())

    server = TdsServer(("127.0.0.1", args.port), TdsHandler)
    server.db_path, server.user, server.password = args.db, args.user, args.password
    print("Listening on 127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
