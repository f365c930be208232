#!/usr/bin/env python3
"""Stand-in for the TorroRa relay server, written from the desktop client's calls only.

A small working relay on this machine: it keeps pairings, stores items and chunked uploads in
memory (and in the --state file, when one is given, so a restarted relay still knows them),
answers the account plan (the free plan; it grants nothing paid) and pushes "item" events
to the recipient's WebSocket at /v1/ws. Presigned uploads are not offered (presign answers 501),
so chunks go through the relay itself. Start: python3 stubs/relay/relay.py [--port 8787] [--state FILE]
"""
import argparse, base64, hashlib, json, os, pickle, secrets, struct, threading, time, uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs, unquote

LOCK = threading.Lock()
DEVICES = {}      # secret -> {"id", "kind", "name", "peer" (secret of the other device)}
PAIRINGS = {}     # token -> {"desktop_secret", "desktop_pub", "status", "phone_pub", "phone_name"}
ITEMS = {}        # item_id -> item dict
UPLOADS = {}      # item_id -> chunked upload session
SOCKETS = {}      # secret -> list of sockets
CHUNK_BYTES = 8 * 1024 * 1024
STATE_FILE = None
FREE_PLAN = {"plan": "free", "max_item_bytes": 1048576, "max_pcs": 1}


def now_iso():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%fZ")


def metadata(item):
    keys = ("item_id", "type", "filename", "size_bytes", "created_at", "total_size_bytes", "chunked", "chunk_version", "chunk_count")
    return {k: bool(item.get(k)) if k == "chunked" else item.get(k) for k in keys}


def push(secret, event):
    frame = json.dumps(event).encode()
    header = bytes([0x81]) + (bytes([len(frame)]) if len(frame) < 126 else bytes([126]) + struct.pack(">H", len(frame)))
    for sock in list(SOCKETS.get(secret, [])):
        try:
            sock.sendall(header + frame)
        except OSError:
            SOCKETS[secret].remove(sock)


def store_item(sender, item):
    item.setdefault("created_at", now_iso())
    item["sender"], item["recipient"] = sender["id"], DEVICES[sender["peer"]]["id"] if sender.get("peer") else None
    ITEMS[item["item_id"]] = item
    if sender.get("peer"):
        push(sender["peer"], {"event": "item", "item_id": item["item_id"], "type": item["type"]})
    return {"item_id": item["item_id"], "created_at": item["created_at"]}


class Relay(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        print("relay:", self.command, self.path, fmt % args if args else "", flush=True)

    def reply(self, status, body=None, raw=None):
        data = raw if raw is not None else (b"" if body is None else json.dumps(body).encode())
        self.send_response(status)
        self.send_header("Content-Type", "application/octet-stream" if raw is not None else "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while (size := int(self.rfile.readline().split(b";")[0], 16)):
                data += self.rfile.read(size)
                self.rfile.readline()
            self.rfile.readline()
            return data
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def device(self):
        auth = self.headers.get("Authorization", "")
        return DEVICES.get(auth[7:]) if auth.startswith("Bearer ") else None

    def do_GET(self): self.route("GET")
    def do_POST(self): self.route("POST"); self.save()
    def do_PUT(self): self.route("PUT"); self.save()

    def save(self):
        if STATE_FILE:
            with LOCK, open(STATE_FILE, "wb") as file:
                pickle.dump((DEVICES, PAIRINGS, ITEMS, UPLOADS), file)

    def route(self, method):
        url = urlparse(self.path)
        parts = [unquote(p) for p in url.path.strip("/").split("/")]
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        with LOCK:
            if method == "POST" and parts == ["v1", "pair", "start"]:
                return self.pair_start(json.loads(self.body()))
            if method == "POST" and parts == ["v1", "pair", "complete"]:
                return self.pair_complete(json.loads(self.body()))
            dev = self.device()
            if dev is None:
                return self.reply(401, {"detail": "Unknown device."})
            if parts == ["v1", "ws"]:
                return self.websocket(dev)
            if method == "GET" and parts[:3] == ["v1", "pair", "status"]:
                pairing = PAIRINGS.get(parts[3])
                if pairing is None or pairing["desktop_secret"] != self.headers["Authorization"][7:]:
                    return self.reply(404, {"detail": "Unknown pairing."})
                return self.reply(200, {"status": pairing["status"], "phone_pub_b64": pairing.get("phone_pub"), "phone_name": pairing.get("phone_name")})
            if method == "GET" and parts[:2] == ["v1", "devices"] and parts[3:] == ["status"]:
                peer = DEVICES.get(dev.get("peer"))
                return self.reply(200, {"phone_name": peer["name"] if peer else None})
            if method == "GET" and parts == ["v1", "account"]:
                return self.reply(200, FREE_PLAN)
            if method == "POST" and parts == ["v1", "items"]:
                item = json.loads(self.body())
                if len(base64.b64decode(item["body_b64"])) > FREE_PLAN["max_item_bytes"] + 40:
                    return self.reply(413, {"detail": "This item is larger than your plan allows."})
                return self.reply(200, store_item(dev, item))
            if method == "GET" and parts == ["v1", "items"]:
                mine = [i for i in ITEMS.values() if i["recipient"] == dev["id"]
                        or (query.get("received_only") != "true" and i["sender"] == dev["id"])]
                mine = [i for i in mine if i["created_at"] > query.get("since", "")]
                mine.sort(key=lambda i: i["created_at"], reverse=query.get("order") != "asc")
                return self.reply(200, [metadata(i) for i in mine[: int(query.get("limit", 50))]])
            if method == "POST" and parts == ["v1", "items", "chunked", "begin"]:
                return self.begin_chunked(dev, json.loads(self.body()))
            if len(parts) >= 3 and parts[:2] == ["v1", "items"]:
                return self.item_route(method, dev, parts[2], parts[3:])
            self.reply(404, {"detail": "Not found."})

    def item_route(self, method, dev, item_id, rest):
        upload = UPLOADS.get(item_id)
        item = ITEMS.get(item_id)
        if rest == [] and method == "GET" and item and dev["id"] in (item["sender"], item["recipient"]):
            return self.reply(200, {k: v for k, v in item.items() if k not in ("sender", "recipient", "chunks")})
        if rest == ["preview"] and item:
            return self.reply(200, {"item_id": item_id, "type": item["type"], "filename": item["filename"], "preview_b64": item.get("preview_b64", "")})
        if rest == ["presign"]:
            self.body()
            return self.reply(501, {"detail": "Presigned uploads are not offered here."})
        if rest == ["upload-state"] and upload and upload["owner"] == dev["id"]:
            confirmed = sorted(upload["chunks"])
            return self.reply(200, {"item_id": item_id, "upload_session_id": upload["session"], "total_size_bytes": upload["total_size_bytes"],
                                    "chunk_count": upload["chunk_count"], "chunk_plaintext_bytes": CHUNK_BYTES, "chunk_version": upload["chunk_version"],
                                    "kind": upload["type"], "filename": upload["filename"], "upload_generation": upload["session"],
                                    "confirmed_chunks": confirmed, "missing": [i for i in range(upload["chunk_count"]) if i not in upload["chunks"]]})
        if len(rest) == 2 and rest[0] == "chunks":
            index = int(rest[1])
            if method == "PUT" and upload and upload["session"] == self.headers.get("X-Upload-Session"):
                upload["chunks"][index] = self.body()
                return self.reply(204)
            if method == "GET" and item and item.get("chunks") and dev["id"] == item["recipient"]:
                return self.reply(200, raw=item["chunks"][index])
        if rest == ["finish"] and method == "POST" and upload and upload["session"] == self.headers.get("X-Upload-Session"):
            if len(upload["chunks"]) != upload["chunk_count"]:
                return self.reply(409, {"detail": "Chunks are missing."})
            del UPLOADS[item_id]
            item = {"item_id": item_id, "type": upload["type"], "filename": upload["filename"], "size_bytes": upload["total_size_bytes"],
                    "preview_b64": upload["preview_b64"], "body_b64": "", "total_size_bytes": upload["total_size_bytes"], "chunked": True,
                    "chunk_version": upload["chunk_version"], "chunk_count": upload["chunk_count"], "chunks": upload["chunks"]}
            return self.reply(200, store_item(dev, item))
        self.reply(404, {"detail": "Unknown item."})

    def begin_chunked(self, dev, request):
        session = uuid.uuid4().hex
        UPLOADS[request["item_id"]] = dict(request, owner=dev["id"], session=session, chunks={})
        return self.reply(200, {"item_id": request["item_id"], "upload_session_id": session, "created_at": now_iso(),
                                "upload_expires_at": now_iso(), "chunk_version": request["chunk_version"], "chunk_plaintext_bytes": CHUNK_BYTES,
                                "chunk_count": request["chunk_count"], "total_size_bytes": request["total_size_bytes"], "upload_generation": session})

    def pair_start(self, request):
        token, secret = secrets.token_urlsafe(16), secrets.token_urlsafe(24)
        DEVICES[secret] = {"id": uuid.uuid4().hex, "kind": "desktop", "name": request["desktop_name"], "peer": None}
        PAIRINGS[token] = {"desktop_secret": secret, "desktop_pub": request["desktop_pub_b64"], "status": "pending"}
        return self.reply(200, {"pairing_token": token, "desktop_device_id": DEVICES[secret]["id"], "desktop_secret": secret,
                                "expires_at": now_iso()})

    def pair_complete(self, request):
        pairing = PAIRINGS.get(request["pairing_token"])
        if pairing is None or pairing["status"] != "pending":
            return self.reply(404, {"detail": "Unknown pairing."})
        phone_secret = secrets.token_urlsafe(24)
        DEVICES[phone_secret] = {"id": uuid.uuid4().hex, "kind": "phone", "name": request.get("phone_name") or "iPhone", "peer": pairing["desktop_secret"]}
        DEVICES[pairing["desktop_secret"]]["peer"] = phone_secret
        pairing.update(status="complete", phone_pub=request["phone_pub_b64"], phone_name=DEVICES[phone_secret]["name"])
        return self.reply(200, {"phone_device_id": DEVICES[phone_secret]["id"], "phone_secret": phone_secret, "desktop_pub_b64": pairing["desktop_pub"]})

    def websocket(self, dev):
        key = self.headers.get("Sec-WebSocket-Key", "")
        accept = base64.b64encode(hashlib.sha1((key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11").encode()).digest()).decode()
        self.send_response(101)
        self.send_header("Upgrade", "websocket")
        self.send_header("Connection", "Upgrade")
        self.send_header("Sec-WebSocket-Accept", accept)
        self.end_headers()
        secret = self.headers["Authorization"][7:]
        SOCKETS.setdefault(secret, []).append(self.connection)
        LOCK.release()
        try:
            while True:  # read client frames until it closes; nothing the client sends is needed
                head = self.rfile.read(2)
                if len(head) < 2 or head[0] & 0x0F == 8:
                    break
                length = head[1] & 0x7F
                length = struct.unpack(">H", self.rfile.read(2))[0] if length == 126 else struct.unpack(">Q", self.rfile.read(8))[0] if length == 127 else length
                self.rfile.read(length + (4 if head[1] & 0x80 else 0))
        finally:
            LOCK.acquire()
            if self.connection in SOCKETS.get(secret, []):
                SOCKETS[secret].remove(self.connection)
            self.close_connection = True


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8787)
    parser.add_argument("--state", help="file that keeps pairings, items and uploads across restarts")
    args = parser.parse_args()
    port, STATE_FILE = args.port, args.state
    if STATE_FILE and os.path.exists(STATE_FILE):
        with open(STATE_FILE, "rb") as file:
            for table, saved in zip((DEVICES, PAIRINGS, ITEMS, UPLOADS), pickle.load(file)):
                table.update(saved)
    server = ThreadingHTTPServer(("localhost", port), Relay)
    print(f"relay stand-in listening on http://localhost:{port}", flush=True)
    server.serve_forever()
