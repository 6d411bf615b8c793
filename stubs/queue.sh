#!/usr/bin/env bash
# Starts the queue stand-in (stubs/queue) over HTTPS on this machine with a new random key, prints
# the address and key to type into the window, runs the given command with them in
# STUDIO_QUEUE_URL and STUDIO_QUEUE_KEY, and stops the stand-in and deletes its uploads afterwards.
# Settings: QUEUE_PORT (8443), QUEUE_CHUNK (chunk size in bytes, 1048576).
set -u
here=$(cd "$(dirname "$0")" && pwd)
port=${QUEUE_PORT:-8443}
# A self-signed certificate for localhost, made trusted for Mono's HttpClient; its subject is new
# each time, since Mono's store names a certificate by the hash of its subject.
mkdir -p "$here/cert"
if ! openssl x509 -checkend 86400 -noout -in "$here/cert/cert.pem" >/dev/null 2>&1; then
    openssl req -x509 -newkey rsa:2048 -nodes -subj "/CN=localhost/O=stand-in $(openssl rand -hex 8)" -addext subjectAltName=DNS:localhost,IP:127.0.0.1 \
        -keyout "$here/cert/key.pem" -out "$here/cert/cert.pem" -days 30 2>/dev/null
fi
cert-sync --user "$here/cert/cert.pem" >/dev/null
data=$(mktemp -d)
export STUDIO_QUEUE_URL=https://localhost:$port STUDIO_QUEUE_KEY=$(openssl rand -hex 32)
Kestrel__Certificates__Default__Path="$here/cert/cert.pem" Kestrel__Certificates__Default__KeyPath="$here/cert/key.pem" \
    dotnet "$here/queue/bin/Debug/net10.0/queue.dll" --urls "$STUDIO_QUEUE_URL" --Key="$STUDIO_QUEUE_KEY" --Chunk="${QUEUE_CHUNK:-1048576}" --Data="$data" >/dev/null &
queue=$!
trap 'kill $queue; rm -rf "$data"' EXIT
for try in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
echo "Servidor HTTPS: $STUDIO_QUEUE_URL    Clave de cola: $STUDIO_QUEUE_KEY"
"$@"
