#!/usr/bin/env python3
"""Stand-in for the digit sign that SignUpdate drives at TCP port 3001: listens on 127.0.0.1:3001
and prints each line that arrives, as the DakMDP.dll stand-in sends it, e.g. "SetDigitString 1 1 142"."""
import socketserver


class Sign(socketserver.StreamRequestHandler):
    def handle(self):
        for line in self.rfile:
            print(line.decode().rstrip("\n"), flush=True)


socketserver.TCPServer.allow_reuse_address = True
socketserver.TCPServer(("127.0.0.1", 3001), Sign).serve_forever()
