#!/usr/bin/env python3
"""Stand-in for the program's remote file sources (the LOLDrivers catalog, the ClamAV mirror,
the extra-signature server and the release channel): serves the files of one folder over plain
HTTP on 127.0.0.1 and logs each request to standard error.

    python3 stubs/files-server.py FOLDER PORT
"""
import functools
import http.server
import sys

folder, port = sys.argv[1], int(sys.argv[2])
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
