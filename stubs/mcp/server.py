#!/usr/bin/env python3
"""Stand-in for the personal MCP link's server, which can't be had here: HTTPS on localhost, JSON-RPC 2.0
`tools/call` as the add-in's Mcp.Call sends it, answered as a Streamable-HTTP server does (to a client that
accepts an event stream: a log notification, then the result).

    python3 server.py DATA_DIR      prints the link (https://localhost:PORT/mcp) as its first line

- submit_bim_model: keeps the model in DATA_DIR/models and answers what it computed from it.
- get_bim_schedule: answers the newest schedule (kind cpm-bim-schedule) put into DATA_DIR.
A self-signed certificate for localhost is made at start and trusted for Mono (cert-sync --user).
It ends with the program that started it.
"""
import glob, json, os, ssl, subprocess, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA = os.path.abspath(sys.argv[1])
os.makedirs(os.path.join(DATA, "models"), exist_ok=True)
CERT, KEY = os.path.join(DATA, "cert.pem"), os.path.join(DATA, "key.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=localhost",
                "-addext", "subjectAltName=DNS:localhost", "-keyout", KEY, "-out", CERT], check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", CERT], check=True, capture_output=True)


class RpcError(Exception):
    def __init__(self, code, message):
        super().__init__(message)
        self.code, self.message = code, message


def text(s, error=False):
    return {"content": [{"type": "text", "text": s}], **({"isError": True} if error else {})}


def submit_bim_model(model):
    if model.get("kind") != "cpm-bim-model":
        return text("ไม่ใช่โมเดลจาก Revit (kind ต้องเป็น cpm-bim-model)", error=True)
    target = model.get("target", "cpm")
    with open(os.path.join(DATA, "models", f"{time.time_ns()}-{target}.json"), "w", encoding="utf-8") as f:
        json.dump(model, f, ensure_ascii=False, indent=1)
    groups, rows = model.get("groups", []), model.get("rows", [])
    return text(f"รับโมเดล {model.get('model', {}).get('name', '')} → {target.upper()} แล้ว: {len(model.get('levels', []))} ชั้น · "
                f"{len(groups)} กลุ่ม · {sum(g.get('n', 0) for g in groups)} ชิ้น · {len(rows)} แถว BOQ ({sum(r.get('n', 0) for r in rows)} ชิ้น)")


def get_bim_schedule(_):
    for path in sorted(glob.glob(os.path.join(DATA, "*.json")), key=os.path.getmtime, reverse=True):
        with open(path, encoding="utf-8") as f:
            s = f.read()
        try:
            if json.loads(s).get("kind") == "cpm-bim-schedule":
                return text(s)
        except ValueError:
            pass
    raise RpcError(-32000, "ยังไม่มีตารางงาน — ส่งตารางงานจาก CPM Studio ก่อน")


TOOLS = {"submit_bim_model": submit_bim_model, "get_bim_schedule": get_bim_schedule}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/mcp":
            return self.page(404, "Not Found")
        req = {}
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            if req.get("method") != "tools/call":
                raise RpcError(-32601, "Method not found: " + str(req.get("method")))
            params = req.get("params", {})
            if params.get("name") not in TOOLS:
                raise RpcError(-32602, "Unknown tool: " + str(params.get("name")))
            reply = {"jsonrpc": "2.0", "id": req.get("id"), "result": TOOLS[params["name"]](params.get("arguments") or {})}
        except ValueError:
            reply = {"jsonrpc": "2.0", "id": None, "error": {"code": -32700, "message": "Parse error"}}
        except RpcError as e:
            reply = {"jsonrpc": "2.0", "id": req.get("id"), "error": {"code": e.code, "message": e.message}}
        body = json.dumps(reply, ensure_ascii=False)
        sse = "text/event-stream" in self.headers.get("Accept", "")
        log = json.dumps({"jsonrpc": "2.0", "method": "notifications/message", "params": {"level": "info", "data": str(req.get("method"))}})
        self.send(200, "text/event-stream" if sse else "application/json",
                  f"event: message\ndata: {log}\n\nevent: message\ndata: {body}\n\n" if sse else body)

    def do_GET(self):
        self.page(404, "Not Found")

    def page(self, code, title):
        self.send(code, "text/html", f"<html><body><h1>{code} {title}</h1></body></html>")

    def send(self, code, kind, body):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


def watch(parent=os.getppid()):
    """Ends with the program that started it."""
    while os.getppid() == parent:
        time.sleep(1)
    os._exit(0)


threading.Thread(target=watch, daemon=True).start()
server = ThreadingHTTPServer(("localhost", 0), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f"https://localhost:{server.server_address[1]}/mcp", flush=True)
server.serve_forever()
