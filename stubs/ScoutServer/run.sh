#!/usr/bin/env bash
# Stand-in for the community server: starts stubs/ScoutServer, a small replacement for https://scout-api.example
# and https://guide.caldalia.example, which cannot be had here. Not the real server. Run as root.
#
#   stubs/ScoutServer/run.sh [--data DIR] [--blocked VERSION[,VERSION...]] [--message TEXT] [--message-id ID]
#                            [--releases DIR]
#
# Once: makes a test CA and a certificate for both host names (in .certs/), trusts the CA with
# update-ca-certificates (Mono's store follows through ca-certificates-mono and cert-sync), and maps both
# names to 127.0.0.1 in /etc/hosts. Then builds the server and runs it on 127.0.0.1:443 until stopped.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data=$here/.data
pass=()
while [ $# -gt 0 ]; do
    case $1 in
        --data) data=$2; shift 2 ;;
        --blocked|--message|--message-id|--releases) pass+=("$1" "$2"); shift 2 ;;
        *) sed -n '5,6p' "$0" | sed 's/^# *//' >&2; exit 2 ;;
    esac
done
names=(scout-api.example guide.caldalia.example)
certs=$here/.certs
mkdir -p "$certs" "$data"

# The CA and the server certificate (RSA, which every TLS stack here takes), made once.
if [ ! -f "$certs/server.pfx" ]; then
    cd "$certs"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ForeverScout stand-in test CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout ca.key -out ca.crt 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=${names[0]}" -keyout server.key -out server.csr 2>/dev/null
    printf 'subjectAltName=DNS:%s,DNS:%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' \
        "${names[@]}" > server.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -extfile server.ext -out server.crt 2>/dev/null
    openssl pkcs12 -export -in server.crt -inkey server.key -certfile ca.crt -passout pass: -out server.pfx
    cd - >/dev/null
fi

# Trust the CA system-wide; ca-certificates-mono's hook runs cert-sync so Mono's HttpClient trusts it too.
installed=/usr/local/share/ca-certificates/foreverscout-stand-in-ca.crt
if ! cmp -s "$certs/ca.crt" "$installed"; then
    dpkg -s ca-certificates-mono >/dev/null 2>&1 || DEBIAN_FRONTEND=noninteractive apt-get install -y ca-certificates-mono
    cp "$certs/ca.crt" "$installed"
    update-ca-certificates
fi
# Mono keeps two stores; a CA replaced under the same name can drop out of one, so they are synced each run.
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt

# Both names to this machine, once.
for n in "${names[@]}"; do
    grep -qE "^127\.0\.0\.1[[:space:]].*\b$n\b" /etc/hosts || echo "127.0.0.1 $n" >> /etc/hosts
done

dotnet build "$here/ScoutServer.csproj" -c Release -nologo -v q
exec dotnet "$here/bin/Release/net10.0/ScoutServer.dll" --data "$data" --pfx "$certs/server.pfx" "${pass[@]}"
