#!/usr/bin/env python3
# Stand-in for the maker's version-check server, on 127.0.0.1 only: it answers every request with
# the version record (a JSON file) it is given, and prints one JSON line per request (method, path,
# query, form fields, the HTTP Basic user) so a run or a test can see what the program asked.
# Usage: version-server.py RECORD.json [PORT]   (port 0 picks a free one; the first line printed is it)
import base64, http.server, json, sys, urllib.parse

record = open(sys.argv[1], 'rb').read()

class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self):
        url = urllib.parse.urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode()
        auth = self.headers.get('Authorization') or ''
        user = base64.b64decode(auth[6:]).decode().split(':')[0] if auth.startswith('Basic ') else None
        print(json.dumps({'method': self.command, 'path': urllib.parse.unquote(url.path), 'query': urllib.parse.unquote(url.query),
                          'form': dict(urllib.parse.parse_qsl(body)), 'agent': self.headers.get('User-Agent'), 'user': user}), flush=True)
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(record)))
        self.end_headers()
        self.wfile.write(record)
    do_GET = do_POST = answer
    def log_message(self, *args):
        pass

server = http.server.HTTPServer(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print(server.server_port, flush=True)
server.serve_forever()
