#!/usr/bin/env bash
# Makes a test certificate with its key (CN=Jan Testowy) and adds it to the user's store of Mono, trusted, once;
# and the bank stand-in's server certificate (CN=localhost, bank.pfx beside it, made once), which Mono is made to trust each time.
set -eu
b="$(dirname "$0")/../stubs/PekaoBank/bin/Release"
if [ -d "$b" ] && [ ! -f "$b/bank.pfx" ]; then
	openssl req -x509 -newkey rsa:2048 -keyout "$b/bank.key" -out "$b/bank.crt" -days 365 -nodes -subj "/CN=localhost" -addext "subjectAltName=DNS:localhost" 2>/dev/null
	openssl pkcs12 -export -in "$b/bank.crt" -inkey "$b/bank.key" -out "$b/bank.pfx" -passout pass:bank -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
fi
if [ -f "$b/bank.crt" ]; then
	mkdir -p ~/.config/.mono/new-certs/Trust
	openssl x509 -in "$b/bank.crt" > ~/.config/.mono/new-certs/Trust/"$(openssl x509 -hash -noout -in "$b/bank.crt")".0
fi
certmgr -list -c My 2>/dev/null | grep -q "Jan Testowy" && exit 0
d=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -keyout "$d/k.pem" -out "$d/c.pem" -days 365 -nodes -subj "/CN=Jan Testowy/O=Gartevik/C=PL" 2>/dev/null
openssl pkcs12 -export -in "$d/c.pem" -inkey "$d/k.pem" -out "$d/t.pfx" -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
openssl x509 -in "$d/c.pem" -outform DER -out "$d/c.cer"
certmgr -add -c My "$d/c.cer" >/dev/null
certmgr -add -c Trust "$d/c.cer" >/dev/null
certmgr -importKey -c -p test My "$d/t.pfx" >/dev/null
rm -rf "$d"
