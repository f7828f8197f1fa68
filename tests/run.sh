#!/usr/bin/env bash
# Starts moto_server on 127.0.0.1 over http (port 9000, as in src/S3TestApp/appsettings.json) and
# over https (port 9443, with a certificate made here), makes the bucket on both, runs every test
# and stops the servers.
set -euo pipefail
cd "$(dirname "$0")/.."
tmp=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 \
    -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
moto_server -H 127.0.0.1 -p 9000 >"$tmp/http.log" 2>&1 &
http=$!
moto_server -H 127.0.0.1 -p 9443 -c "$tmp/cert.pem" -k "$tmp/key.pem" >"$tmp/https.log" 2>&1 &
https=$!
trap 'kill $http $https; rm -rf "$tmp"' EXIT
for _ in $(seq 100); do
    curl -sf -X PUT http://127.0.0.1:9000/allevik >/dev/null && curl -sfk -X PUT https://127.0.0.1:9443/allevik >/dev/null && break
    sleep 0.2
done
# The standard retry mode keeps the refused-certificate case short.
AWS_RETRY_MODE=standard S3_TEST_CERT="$tmp/cert.pem" dotnet test
