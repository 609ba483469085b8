#!/usr/bin/env python3
"""Stand-in for the Orchestrator, the server that commands the robot machines; it is not the real one.
It answers the coordinator's two calls: GET /unattended-jobs?robotGUID=... lists the jobs of that
coordinator from a robots JSON file read at each request (404 with the error text for an unknown GUID),
and POST /log prints the log line it is sent. Usage: orchestrator.py PORT [ROBOTS_FILE]"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

ROBOTS = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "robots.json")
FIELDS = ("JobGUID", "MachineIP", "MachineLogin", "MachinePassword", "MachineHeartbeat")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, code, text, kind="application/json"):
        data = text.encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        guid = parse_qs(url.query).get("robotGUID", [""])[0]
        with open(ROBOTS) as f:
            robots = [r for r in json.load(f) if r.get("CoordinatorGUID") == guid]
        if url.path != "/unattended-jobs" or not robots:
            return self.answer(404, f"Unknown coordinator GUID: {guid}", "text/plain")
        self.answer(200, json.dumps([{k: r.get(k, "") for k in FIELDS} for r in robots if r.get("JobGUID")]))

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        print(f"AddLog {body.get('level')}: {body.get('text')}", flush=True)
        self.answer(200, "{}")

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
