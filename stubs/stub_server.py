#!/usr/bin/env python3
"""Stand-in for the servers EvvoFen talks to, on loopback only:
- the time API: GET /api/v1/time/utc answers {"utc": "...+00:00", "vn": "...+07:00"} from the real clock;
- the ELK endpoint: every POST (the log shipper's bulk NDJSON) is appended to a file and answered
  as Elasticsearch would.
Usage: stub_server.py PORT ELK_FILE
"""
import json
import sys
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path.split('?')[0] != '/api/v1/time/utc':
            return self.answer(404, {'error': 'not found'})
        now = datetime.now(timezone.utc)
        self.answer(200, {'utc': now.isoformat(), 'vn': now.astimezone(timezone(timedelta(hours=7))).isoformat()})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8', 'replace')
        with open(sys.argv[2], 'a', encoding='utf-8') as out:
            out.write(body)
        items = [{'index': {'status': 201}} for line in body.splitlines()[1::2]]
        self.answer(200, {'took': 0, 'errors': False, 'items': items})


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
