#!/usr/bin/env python3
# Stand-in for the drops feed server, which can't be reached here.
# Usage: feed_server.py DROPS_JSON PORT  (binds 127.0.0.1)
# GET /feed/drops.json answers the drops in DROPS_JSON (a JSON list, read again on each request);
# with all_drops=false, drops whose end_date has passed are left out. Any other path serves a
# file from the folder of DROPS_JSON, such as a drop's image.
import json
import os
import sys
from datetime import datetime, timezone
from http.server import HTTPServer, SimpleHTTPRequestHandler
from urllib.parse import parse_qs, urlsplit

DROPS_FILE = os.path.abspath(sys.argv[1])


class Handler(SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=os.path.dirname(DROPS_FILE), **kwargs)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/feed/drops.json":
            return super().do_GET()
        with open(DROPS_FILE, encoding="utf-8") as f:
            drops = json.load(f)
        if parse_qs(url.query).get("all_drops") == ["false"]:
            now = datetime.now(timezone.utc)
            drops = [d for d in drops if datetime.fromisoformat(d["end_date"]) > now]
        body = json.dumps(drops).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
