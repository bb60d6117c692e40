#!/usr/bin/env python3
"""Stand-in for the retail cloud server's print-job API, which MiviLin's cloud poll calls.

Usage: python3 stubs/cloud.py PORT API_KEY JOBS_DIR

Listens on 127.0.0.1:PORT. Each JSON file in JOBS_DIR is one print job (id, type, text, escPos,
copies, drawer, and an optional agent); the folder is read at each request. Requests whose
X-Store-ApiKey header is not API_KEY get 401.
GET /api/sync/print-next answers {"job": ...} with the oldest job for the X-Agent-Id agent, or null.
POST /api/sync/print-ack {jobId, ok, error} removes that job and prints an "ack" line."""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, API_KEY, JOBS_DIR = int(sys.argv[1]), sys.argv[2], sys.argv[3]


def jobs():
    """(path, job) of each job file, the oldest first."""
    paths = [os.path.join(JOBS_DIR, name) for name in os.listdir(JOBS_DIR) if name.endswith(".json")]
    for path in sorted(paths, key=lambda p: (os.path.getmtime(p), p)):
        with open(path, encoding="utf-8") as f:
            yield path, json.load(f)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, payload):
        body = json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def refused(self, path):
        """Answers 401 for a wrong key and 404 for another path."""
        if self.headers.get("X-Store-ApiKey") != API_KEY:
            self.answer(401, {"error": "Store API key rejected"})
        elif self.path != path:
            self.answer(404, {"error": "not found"})
        else:
            return False
        return True

    def do_GET(self):
        if not self.refused("/api/sync/print-next"):
            agent = self.headers.get("X-Agent-Id")
            job = next((job for _, job in jobs() if job.get("agent") in (None, agent)), None)
            self.answer(200, {"job": job})

    def do_POST(self):
        if not self.refused("/api/sync/print-ack"):
            ack = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            for path, job in jobs():
                if job.get("id") == ack["jobId"]:
                    os.remove(path)
            print(f"ack {ack['jobId']} ok={json.dumps(ack['ok'])} error={ack.get('error') or ''}", flush=True)
            self.answer(200, {"ok": True})

    def log_message(self, format, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
