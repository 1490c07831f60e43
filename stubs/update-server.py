#!/usr/bin/env python3
"""Stand-in for the launcher's update server, which can't be had here.

Serves the files of the folder given on the command line over HTTPS on 127.0.0.1:443 under
/excludecf/xp-test/updates/, with Range support. Its certificate (server.pem) is for
downloads.example and is issued by the test root test-root.pem beside this file."""
import http.server, os, re, ssl, sys

PREFIX = '/excludecf/xp-test/updates/'
folder = sys.argv[1]


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        name = self.path.split('?')[0]
        path = os.path.join(folder, name[len(PREFIX):])
        if not name.startswith(PREFIX) or not os.path.isfile(path):
            return self.reply(404, b'')
        with open(path, 'rb') as file:
            data = file.read()
        match = re.fullmatch(r'bytes=(\d+)-(\d+)', self.headers.get('Range', ''))
        if not match:
            return self.reply(200, data)
        first, last = int(match.group(1)), min(int(match.group(2)), len(data) - 1)
        self.reply(206, data[first:last + 1], 'bytes %d-%d/%d' % (first, last, len(data)))

    def reply(self, code, body, content_range=None):
        self.send_response(code)
        if content_range:
            self.send_header('Content-Range', content_range)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'server.pem'))
server = http.server.ThreadingHTTPServer(('127.0.0.1', 443), Handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
print('serving', folder, flush=True)
server.serve_forever()
