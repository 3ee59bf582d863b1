"""Stand-in for the game's download server, which cannot be reached from here.
It serves the files of a folder over HTTP on 127.0.0.1. The installer reaches it
through http_proxy, so a request comes in proxy form (GET http://host/path?N HTTP/1.1)
and is answered by the URL's path. It prints the address it listens on.
Usage: python3 stubs/download_server.py FOLDER PORT   (PORT 0 takes a free one)"""
import functools
import sys
import urllib.parse
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer


class Handler(SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


if __name__ == "__main__":
    handler = functools.partial(Handler, directory=sys.argv[1])
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), handler)
    print("listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
