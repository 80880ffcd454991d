#!/usr/bin/env python3
"""Stand-in for the launcher's HTTPS update host, for development and tests only.

    python3 stubs/update-server.py PORT FOLDER

serves FOLDER over HTTPS on 127.0.0.1:PORT with the standard library's file handler: 404 for a
missing file, 301 for a folder name without its slash. On start it makes a self-signed
certificate for localhost with openssl, unless one is already there, and has Mono trust it for
this user (cert-sync --user), so the launcher validates it as it would the real host's.
"""
import functools
import http.server
import os
import ssl
import subprocess
import sys

port, folder = int(sys.argv[1]), sys.argv[2]
home = os.path.join(os.path.expanduser("~"), ".config", "update-server")
cert, key = os.path.join(home, "localhost.pem"), os.path.join(home, "localhost.key")
if not os.path.exists(cert):
    os.makedirs(home, exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                    "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("Serving %s at https://localhost:%d/" % (os.path.abspath(folder), port), flush=True)
server.serve_forever()
