#!/usr/bin/env python3
"""Stand-in for the app's web host: serves the files of a folder over HTTPS on localhost, so the
update manifest (api/desktop/windows/latest) and the installer are files that a person puts there."""
import argparse
import functools
import http.server
import ssl

parser = argparse.ArgumentParser(description=__doc__)
parser.add_argument("--root", default=".", help="folder to serve")
parser.add_argument("--port", type=int, default=8443)
parser.add_argument("--cert", required=True, help="PEM certificate for localhost")
parser.add_argument("--key", required=True, help="PEM private key")
args = parser.parse_args()

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.root)
server = http.server.ThreadingHTTPServer(("localhost", args.port), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(args.cert, args.key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f"Serving {args.root} on https://localhost:{args.port}/", flush=True)
server.serve_forever()
