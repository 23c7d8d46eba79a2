#!/usr/bin/env python3
"""Stand-in for the chat client's local rich-presence endpoint: the Unix socket
$XDG_RUNTIME_DIR/discord-ipc-0 that the launcher's DiscordRpcClient connects to. It answers the
handshake and each command, and prints the presence it was sent."""
import json
import os
import socketserver
import struct


class Handler(socketserver.StreamRequestHandler):
    def send(self, opcode, payload):
        data = json.dumps(payload).encode('utf-8')
        self.wfile.write(struct.pack('<II', opcode, len(data)) + data)
        self.wfile.flush()

    def handle(self):
        try:
            self.serve()
        except ConnectionError:
            pass

    def serve(self):
        client_id = None
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return
            opcode, length = struct.unpack('<II', header)
            payload = json.loads(self.rfile.read(length) or b'{}')
            if opcode == 0:
                client_id = payload.get('client_id')
                self.send(1, {'cmd': 'DISPATCH', 'evt': 'READY', 'data': {
                    'v': 1, 'config': {'cdn_host': 'localhost', 'api_endpoint': '//localhost', 'environment': 'stub'},
                    'user': {'id': '1', 'username': 'player', 'discriminator': '0', 'avatar': None}}})
            elif opcode == 1:
                activity = (payload.get('args') or {}).get('activity') or {}
                print('presence', payload.get('cmd'), 'client_id=%s state=%s details=%s large_image=%s' % (
                    client_id, activity.get('state'), activity.get('details'),
                    (activity.get('assets') or {}).get('large_image')), flush=True)
                self.send(1, {'cmd': payload.get('cmd'), 'nonce': payload.get('nonce'), 'evt': None, 'data': activity})
            elif opcode == 2:
                return


if __name__ == '__main__':
    path = os.path.join(os.environ['XDG_RUNTIME_DIR'], 'discord-ipc-0')
    if os.path.exists(path):
        os.remove(path)
    socketserver.ThreadingUnixStreamServer(path, Handler).serve_forever()
