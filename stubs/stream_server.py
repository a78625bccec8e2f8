#!/usr/bin/env python3
"""Stand-in for the stream server that src/Program.cs downloads from, which these machines can't reach.
Serves the files under a folder of shows on 127.0.0.1; the program reaches it through http_proxy.
Usage: stream_server.py SHOWS_FOLDER PORT"""
import http.server, os, sys, urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        # The proxy form of the request line carries a whole URL: only its path names the file.
        path = os.path.join(sys.argv[1], urllib.parse.urlsplit(self.path).path.lstrip('/'))
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, 'rb') as f:
            body = f.read()
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2])), Handler).serve_forever()
