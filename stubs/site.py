#!/usr/bin/env python3
"""Stand-in for the program's web site, the Cfx server API and game servers' dynamic.json, on 127.0.0.1.

  site.py --port 8731 --root DIR [--server PORT=CLIENTS/MAX ...] [--cfx CODE=CLIENTS/MAX ...]

- GET /<path> on --port serves the files of --root (version.json, annonces.json, an exe, images...).
- GET /api/servers/single/<CODE> answers {"Data": {...}} for a code it knows, 404 for any other.
- A game server on 127.0.0.1:PORT answers GET /dynamic.json with its player count.
- GET /_set?key=PORT|CODE&clients=N&max=M sets a count (and starts that port's server);
  &status=500 makes the key answer that error; &off=1 stops a server or forgets a code.
"""
import argparse, json, os, sys, threading
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs

state = {}      # key (port as text, or join code) -> {"clients": n, "max": m, "status": code}
servers = {}    # port -> ThreadingHTTPServer of a game server
lock = threading.Lock()
root = "."


def answer(handler, status, body, kind="application/json"):
    data = body if isinstance(body, bytes) else body.encode()
    handler.send_response(status)
    handler.send_header("Content-Type", kind)
    handler.send_header("Content-Length", str(len(data)))
    handler.end_headers()
    handler.wfile.write(data)


def counts(key):
    with lock:
        return dict(state[key]) if key in state else None


class GameServer(BaseHTTPRequestHandler):
    def do_GET(self):
        s = counts(str(self.server.server_address[1]))
        if s is None or urlsplit(self.path).path != "/dynamic.json":
            return answer(self, 404, "{}")
        if s.get("status"):
            return answer(self, s["status"], "{}")
        answer(self, 200, json.dumps({"clients": s["clients"], "sv_maxclients": str(s["max"]), "hostname": "stand-in"}))

    def log_message(self, *a):
        pass


def start_server(port):
    if port in servers:
        return
    srv = ThreadingHTTPServer(("127.0.0.1", port), GameServer)
    servers[port] = srv
    threading.Thread(target=srv.serve_forever, daemon=True).start()


def parse(spec):
    key, _, n = spec.partition("=")
    clients, _, mx = n.partition("/")
    return key, {"clients": int(clients or 0), "max": int(mx or 0)}


class Site(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/_set":
            key = q["key"]
            with lock:
                if q.get("off"):
                    state.pop(key, None)
                else:
                    state[key] = {"clients": int(q.get("clients", 0)), "max": int(q.get("max", 0)), "status": int(q.get("status", 0))}
            if key.isdigit():
                if q.get("off"):
                    srv = servers.pop(int(key), None)
                    if srv:
                        srv.shutdown(); srv.server_close()
                else:
                    start_server(int(key))
            return answer(self, 200, "ok", "text/plain")
        if url.path.startswith("/api/servers/single/"):
            s = counts(url.path.rsplit("/", 1)[1])
            if s is None:
                return answer(self, 404, '{"error":"not found"}')
            if s.get("status"):
                return answer(self, s["status"], "{}")
            return answer(self, 200, json.dumps({"Data": {"clients": s["clients"], "sv_maxclients": s["max"], "vars": {"sv_maxClients": str(s["max"])}}}))
        path = os.path.normpath(os.path.join(root, url.path.lstrip("/")))
        if not path.startswith(os.path.abspath(root)) or not os.path.isfile(path):
            return answer(self, 404, "not found", "text/plain")
        with open(path, "rb") as f:
            answer(self, 200, f.read(), "application/octet-stream")

    def log_message(self, fmt, *a):
        sys.stderr.write("site: " + (fmt % a) + "\n")


def main():
    global root
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8731)
    ap.add_argument("--root", default=".")
    ap.add_argument("--server", action="append", default=[])
    ap.add_argument("--cfx", action="append", default=[])
    a = ap.parse_args()
    root = os.path.abspath(a.root)
    for spec in a.server + a.cfx:
        key, s = parse(spec)
        state[key] = s
    for spec in a.server:
        start_server(int(parse(spec)[0]))
    site = ThreadingHTTPServer(("127.0.0.1", a.port), Site)
    print("site stand-in on http://127.0.0.1:%d/" % a.port, flush=True)
    site.serve_forever()


if __name__ == "__main__":
    main()
