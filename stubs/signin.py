#!/usr/bin/env python3
"""Stand-in for the site's sign-in service and game entry page, served over HTTPS on 127.0.0.1:443
under both host names that GameSession.Login allows (stubs/run maps them to this machine and makes
the certificate). Users come from users.json beside this file. Usage: signin.py CERT KEY"""
import json
import os
import secrets
import ssl
import sys
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, '..', 'src', 'launcher.json'), encoding='utf-8') as f:
    LOGIN_PATH = urlsplit(json.load(f)['authEndpoint']).path
with open(os.path.join(HERE, 'users.json'), encoding='utf-8') as f:
    USERS = json.load(f)
COOKIE_NAMES = {'dorverix.com': 'PHPSESSID', 's2.dorverix.com': 'DORVERIX_S2'}
sessions = {}


class Handler(BaseHTTPRequestHandler):
    def cookie_name(self):
        return COOKIE_NAMES.get((self.headers.get('Host') or '').split(':')[0], 'PHPSESSID')

    def reply(self, status, body, content_type, headers=()):
        data = body.encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(data)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if urlsplit(self.path).path != LOGIN_PATH:
            return self.reply(404, 'not found', 'text/plain')
        try:
            body = json.loads(self.rfile.read(int(self.headers.get('Content-Length') or 0)))
        except ValueError:
            body = {}
        name, user = body.get('username'), USERS.get(body.get('username'))
        if user is None or user['password'] != body.get('password'):
            print('POST', self.path, 'refused', name, flush=True)
            return self.reply(200, json.dumps({'success': False, 'message': 'Kullanıcı adı veya şifre hatalı.'}),
                              'application/json; charset=utf-8')
        token = secrets.token_hex(16)
        sessions[token] = name
        print('POST', self.path, 'signed in', name, flush=True)
        self.reply(200, json.dumps({'success': True, 'user': name, 'nickname': user['nickname']}),
                   'application/json; charset=utf-8',
                   [('Set-Cookie', self.cookie_name() + '=' + token + '; Path=/; Secure; HttpOnly')])

    def do_GET(self):
        if urlsplit(self.path).path != '/html5-entry.php':
            return self.reply(404, 'not found', 'text/plain')
        morsel = SimpleCookie(self.headers.get('Cookie') or '').get(self.cookie_name())
        name = sessions.get(morsel.value) if morsel else None
        print('GET', self.path, 'session of ' + name if name else 'no session', flush=True)
        if name is None:
            return self.reply(302, '', 'text/plain', [('Location', '/login.php')])
        self.reply(200, '<!doctype html><html><body><div id="game-shell"></div></body></html>', 'text/html')

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    server = ThreadingHTTPServer(('127.0.0.1', 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
