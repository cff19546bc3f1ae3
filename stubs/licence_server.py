#!/usr/bin/env python3
"""Stand-in for the CynoVan licence server, for running RiftConduit's activation off the real service.

It reads each activation request (JSON with code, machineId and installId) and always refuses it:
status 4 (Blocked) with a message. It never activates anything.
Usage: python3 stubs/licence_server.py [PORT]   (listens on 127.0.0.1, port 8765 by default)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            code = str(request["code"])
            answer = {"status": 4, "message": "Activation code " + code + " was refused by the licence server."}
        except (ValueError, KeyError, TypeError):
            answer = {"status": 4, "message": "The licence server could not read the activation request."}
        body = json.dumps(answer).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    server = HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Refuse)
    print("licence server stand-in listening on http://127.0.0.1:%d/activate" % server.server_port, flush=True)
    server.serve_forever()
