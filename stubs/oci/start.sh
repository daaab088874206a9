#!/usr/bin/env bash
# Starts the OCI stand-in (see Program.cs) on 127.0.0.1:443 for region us-test-1 and domain
# oci.test. Once, it makes in run/: a CA, a server certificate for *.us-test-1.oci.test and an API
# key pair (run/api_key.pem, PKCS#8). It trusts the CA for Mono, points the services' host names
# at this machine, stops a stand-in that an earlier run left on 443, starts this one in the background
# and waits until it answers.
# Usage: stubs/oci/start.sh [data.json]   (default: stubs/oci/tenancy.json)
set -euo pipefail
cd "$(dirname "$0")"
DATA="$(realpath "${1:-tenancy.json}")"
REGION=us-test-1
DOMAIN=oci.test
mkdir -p run
if [ ! -f run/server.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=OCI stand-in CA $(date +%s%N)" \
        -keyout run/ca.key -out run/ca.crt 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=*.$REGION.$DOMAIN" \
        -keyout run/server.key -out run/server.csr 2>/dev/null
    printf "subjectAltName=DNS:*.%s.%s\nextendedKeyUsage=serverAuth\n" "$REGION" "$DOMAIN" > run/server.ext
    openssl x509 -req -in run/server.csr -CA run/ca.crt -CAkey run/ca.key -CAcreateserial -days 3650 \
        -extfile run/server.ext -out run/server.crt 2>/dev/null
    openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out run/api_key.pem 2>/dev/null
    openssl pkey -in run/api_key.pem -pubout -out run/api_key_public.pem
fi
cert-sync --quiet --user run/ca.crt >/dev/null
for service in identity objectstorage iaas artifacts loganalytics; do
    host="$service.$REGION.$DOMAIN"
    grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
dotnet build -v q -o run/bin OciStub.csproj >/dev/null
# A stand-in that an earlier run left, from this checkout or another, holds 127.0.0.1:443 with its own
# keys and data: stop it by its process id, and nothing else, then wait until the port is free.
for pid in $(ss -ltnpH 'src 127.0.0.1:443' | grep -o 'pid=[0-9]*' | cut -d= -f2 | sort -u); do
    if tr '\0' ' ' < "/proc/$pid/cmdline" | grep -Eq '^(\S*/)?dotnet \S*OciStub\.dll '; then
        kill "$pid"
    fi
done
for _ in $(seq 50); do
    [ -z "$(ss -ltnH 'src 127.0.0.1:443')" ] && break
    sleep 0.2
done
OCI_STUB_DATA="$DATA" OCI_STUB_CERTS="$PWD/run" nohup dotnet run/bin/OciStub.dll > run/stub.log 2>&1 &
for _ in $(seq 60); do
    curl -s -o /dev/null --cacert run/ca.crt "https://identity.$REGION.$DOMAIN/" && exit 0
    sleep 1
done
echo "the OCI stand-in did not start; see stubs/oci/run/stub.log" >&2
exit 1
