#!/usr/bin/env bash
# Points the print sheet server's fixed name (n8n.norrorio.example, src/PrintJob.cs) at this
# machine for the stand-in in stubs/SheetServer: a local CA and a server certificate it signs
# (stubs/SheetServer/cert/, made once), a hosts entry 127.0.0.1 (added once), and the CA among the
# system's CAs and so in Mono's trust store. Run as root; running it again changes nothing.
set -euo pipefail
name=n8n.norrorio.example
cd "$(dirname "$0")/SheetServer" && mkdir -p cert && cd cert
if [ ! -s server.pem ]; then
  # a new CA gets a new subject: Mono's BTLS store names its files by the subject's hash
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=CyraLor local CA $(date +%s)" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign \
    -keyout ca.key -out ca.pem 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$name" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=DNS:%s\nextendedKeyUsage=serverAuth\n' "$name" > server.ext
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 825 \
    -extfile server.ext -out server.pem 2>/dev/null
fi
grep -Eq "^127\.0\.0\.1[[:space:]]+$name([[:space:]]|\$)" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
cp ca.pem /usr/local/share/ca-certificates/cyralor-local-ca.crt
update-ca-certificates >/dev/null
# cert-sync makes Mono's store hold exactly the file's certificates: the whole bundle, ours included
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
