#!/bin/sh
# Stand-in for the FinTrade download server: writes its CA as CA.cer into the folder $1, then serves stubs/www over HTTPS.
set -e
out=$(realpath "$1")
www=$(dirname "$(realpath "$0")")/www
cd "$(mktemp -d)"
openssl req -x509 -newkey rsa:2048 -nodes -subj "/CN=FinTrade WebTrader CA" -keyout ca.key -out ca.pem 2>/dev/null
openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=secure.fintrade.example -CA ca.pem -CAkey ca.key -keyout key.pem -out cert.pem 2>/dev/null
openssl x509 -in ca.pem -outform DER -out "$out/CA.cer"
grep -q secure.fintrade.example /etc/hosts || echo "127.0.0.1 secure.fintrade.example" >> /etc/hosts
exec python3 -c 'import http.server as h, ssl, sys, functools
server = h.HTTPServer(("127.0.0.1", 443), functools.partial(h.SimpleHTTPRequestHandler, directory=sys.argv[1]))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain("cert.pem", "key.pem")
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()' "$www"
