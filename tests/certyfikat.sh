#!/usr/bin/env bash
# Makes a test certificate with its key (CN=Jan Testowy) and adds it to the user's store of Mono, once.
set -eu
certmgr -list -c My 2>/dev/null | grep -q "Jan Testowy" && exit 0
d=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -keyout "$d/k.pem" -out "$d/c.pem" -days 365 -nodes -subj "/CN=Jan Testowy/O=Gartevik/C=PL" 2>/dev/null
openssl pkcs12 -export -in "$d/c.pem" -inkey "$d/k.pem" -out "$d/t.pfx" -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
certmgr -add -c My "$d/c.pem" >/dev/null
certmgr -importKey -c -p test My "$d/t.pfx" >/dev/null
rm -rf "$d"
