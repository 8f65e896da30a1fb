#!/usr/bin/env python3
"""Stand-in for the Have I Been Pwned range API (GET /range/<first five SHA-1 characters>).
Answers from a data file: one entry a line, either a password or its full SHA-1 in hex; an entry
listed n times counts n. The reply lists the suffixes of the hashes that start with the requested
prefix as "SUFFIX:COUNT"; with the "Add-Padding: true" header it adds random suffixes with count 0,
as the real service does. Listens on 127.0.0.1 and logs each requested path to standard error.

    python3 stubs/pwned-range.py DATAFILE PORT
"""
import collections
import hashlib
import http.server
import os
import re
import sys

datafile, port = sys.argv[1], int(sys.argv[2])
counts = collections.Counter()
with open(datafile, encoding="utf-8") as lines:
    for line in lines:
        entry = line.rstrip("\r\n")
        if not entry:
            continue
        full = entry.upper() if re.fullmatch(r"[0-9A-Fa-f]{40}", entry) else hashlib.sha1(entry.encode("utf-8")).hexdigest().upper()
        counts[full] += 1


class Range(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        match = re.fullmatch(r"/range/([0-9A-Fa-f]{5})", self.path)
        if not match:
            self.send_error(400, "The hash prefix was not in a valid format")
            return
        prefix = match.group(1).upper()
        body = [h[5:] + ":" + str(n) for h, n in counts.items() if h.startswith(prefix)]
        if self.headers.get("Add-Padding", "").lower() == "true":
            body += [os.urandom(18).hex().upper()[:35] + ":0" for _ in range(5)]
        data = "\r\n".join(body).encode("ascii")
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        sys.stderr.write("%s %s\n" % (self.log_date_time_string(), format % args))
        sys.stderr.flush()


http.server.ThreadingHTTPServer(("127.0.0.1", port), Range).serve_forever()
