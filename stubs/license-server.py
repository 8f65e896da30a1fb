#!/usr/bin/env python3
"""Stand-in for the program's licence and trial server: it answers the program's POST requests
({"action", "code", "machine", "product"}) on http://127.0.0.1:PORT/ and ALWAYS refuses, with its
own refusal text for each action. It confirms no licence and starts no trial.

    python3 stubs/license-server.py PORT
"""
import http.server
import json
import sys

REFUSALS = {
    "activate": "Codice {code} non riconosciuto: questo server di collaudo non attiva licenze.",
    "verify": "Codice {code} non confermato: questo server di collaudo non verifica licenze.",
    "trial_start": "Prova gratuita non concessa: questo server di collaudo non avvia prove.",
    "trial_check": "Nessuna prova gratuita registrata per questo computer sul server di collaudo.",
}


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, message):
        body = json.dumps({"ok": False, "message": message}).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        try:
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            text = REFUSALS[request["action"]].format(code=request.get("code", ""))
        except (ValueError, KeyError, TypeError):
            return self.answer(400, "Richiesta non valida per il server licenze di collaudo.")
        self.answer(403, text)

    def do_GET(self):
        self.answer(405, "Il server licenze accetta solo richieste POST.")


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
