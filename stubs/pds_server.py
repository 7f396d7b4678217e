#!/usr/bin/env python3
"""Stand-in for the PDS server, the message-queue server that the tracker's client posts to.

Not the real server: it keeps the messages that the client posts in memory, per project and
topic, and answers from them. Python 3 standard library only.

    python3 stubs/pds_server.py [--port 8080] [--token TOKEN]

--port 0 takes a free port. With --token, a POST whose Authorization header is not
"Bearer TOKEN" is refused with 401.
"""
import argparse
import json
import re
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MESSAGES_PATH = re.compile(r"^/projects/([^/]+)/topics/([^/]+)/messages$")


class Store:
    def __init__(self):
        self.lock = threading.Lock()
        self.next_id = 1
        self.topics = {}

    def add(self, key, message):
        with self.lock:
            message = dict(id=self.next_id, **message)
            self.next_id += 1
            self.topics.setdefault(key, []).append(message)
            return message

    def list(self, key):
        with self.lock:
            return list(self.topics.get(key, []))


def make_handler(store, token):
    class Handler(BaseHTTPRequestHandler):
        def answer(self, status, value=None):
            data = json.dumps(value).encode() if value is not None else b""
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def topic_key(self):
            match = MESSAGES_PATH.match(self.path)
            return match.groups() if match else None

        def do_GET(self):
            key = self.topic_key()
            if key is None:
                return self.answer(404, {"error": "not found"})
            self.answer(200, store.list(key))

        def do_POST(self):
            key = self.topic_key()
            length = int(self.headers.get("Content-Length") or 0)
            raw = self.rfile.read(length)
            if key is None:
                return self.answer(404, {"error": "not found"})
            if token is not None and self.headers.get("Authorization") != "Bearer " + token:
                return self.answer(401, {"error": "unauthorized"})
            try:
                posted = json.loads(raw)
            except ValueError:
                posted = None
            if not isinstance(posted, dict) or not isinstance(posted.get("body"), str):
                return self.answer(400, {"error": "expected a JSON object with a string body"})
            stored = store.add(key, {
                "body": posted["body"],
                "attributes": posted.get("attributes") or {},
                "agent": self.headers.get("User-Agent"),
                "deployed_id": self.headers.get("X-App-Deployed-Id"),
            })
            self.answer(201, stored)

        def log_message(self, format, *args):
            pass

    return Handler


def main():
    parser = argparse.ArgumentParser(description="PDS server stand-in")
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--token")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), make_handler(Store(), args.token))
    print(f"listening on http://127.0.0.1:{server.server_address[1]}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
