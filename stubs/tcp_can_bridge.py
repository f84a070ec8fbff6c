#!/usr/bin/env python3
"""Stand-in for a TCP CAN bridge device, so that TcpCanBridgeInterface can run without one.

It bridges to no bus: it listens on 127.0.0.1 at the port given as its argument (default 10001)
and sends each frame it receives back to the client that sent it, in the framing that
TcpCanBridgeInterface writes: [id, 4 bytes little-endian][flags, 1][length, 1][data].
"""
import socketserver
import sys


class EchoFrames(socketserver.BaseRequestHandler):
    def read(self, count):
        data = b""
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def handle(self):
        print(f"client {self.client_address[0]}:{self.client_address[1]} connected", flush=True)
        while (header := self.read(6)) is not None:
            data = self.read(header[5])
            if data is None:
                break
            frame_id = int.from_bytes(header[:4], "little")
            print(f"frame 0x{frame_id:X} flags={header[4]} data={data.hex().upper()}", flush=True)
            self.request.sendall(header + data)
        print("client disconnected", flush=True)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 10001
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", port), EchoFrames) as server:
        print(f"TCP CAN bridge stand-in listening on 127.0.0.1:{port}", flush=True)
        server.serve_forever()
