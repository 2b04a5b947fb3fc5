#!/usr/bin/env bash
# Stand-in for the product's file storage, which can't be had here: makes a local CA and a
# certificate for one storage host name, trusts the CA (system and Mono) and points the name at
# 127.0.0.1, so the proxy stand-in can take the upload PUT over HTTPS on 443. Idempotent; run as root.
set -euo pipefail

HOST=belvilor-standin.s3.sa-east-1.amazonaws.com
DIR=/var/lib/belvilor-standin
CA_SISTEMA=/usr/local/share/ca-certificates/belvilor-standin-ca.crt

mkdir -p "$DIR"
cd "$DIR"

if [ ! -f ca.key ] || [ ! -f ca.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=BelviLor stand-in CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout ca.key -out ca.crt 2>/dev/null
    rm -f storage.pfx
fi

if [ ! -f storage.pfx ]; then
    openssl req -newkey rsa:2048 -nodes -subj "/CN=$HOST" -keyout storage.key -out storage.csr 2>/dev/null
    printf 'subjectAltName=DNS:%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$HOST" > storage.ext
    openssl x509 -req -in storage.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 \
        -extfile storage.ext -out storage.crt 2>/dev/null
    openssl pkcs12 -export -inkey storage.key -in storage.crt -certfile ca.crt -passout pass: -out storage.pfx
fi

# System store; Debian's ca-certificates-mono hook copies it into Mono's store on update.
if ! cmp -s ca.crt "$CA_SISTEMA"; then
    cp ca.crt "$CA_SISTEMA"
    update-ca-certificates >/dev/null
fi
if [ ! -x /etc/ca-certificates/update.d/mono-keystore ] && command -v cert-sync >/dev/null; then
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi

if ! grep -qE "^127\.0\.0\.1[[:space:]]+$HOST\$" /etc/hosts; then
    echo "127.0.0.1 $HOST" >> /etc/hosts
fi
