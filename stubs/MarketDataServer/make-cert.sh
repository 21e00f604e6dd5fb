#!/usr/bin/env bash
# Makes the certificate that stubs/MarketDataServer (the stand-in for the market-data web service) serves TLS with:
# self-signed, for 127.0.0.1 and localhost, and trusted for Mono through the user's Mono store (cert-sync --user),
# so the client's own certificate check passes unchanged.
# Usage: make-cert.sh [outdir]   (default: bin/ of the tree, where the stand-in looks for marketdata.pfx).
# Writes marketdata.crt, marketdata.key and marketdata.pfx (empty password). A certificate still valid for a day is kept.
set -euo pipefail
out="${1:-$(cd "$(dirname "$0")/../.." && pwd)/bin}"
mkdir -p "$out"
crt="$out/marketdata.crt"; key="$out/marketdata.key"; pfx="$out/marketdata.pfx"
if [ ! -f "$pfx" ] || ! openssl x509 -in "$crt" -noout -checkend 86400 >/dev/null 2>&1; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -sha256 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost" \
    -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
    -addext "extendedKeyUsage=serverAuth" \
    -keyout "$key" -out "$crt" 2>/dev/null
  # Mono reads PKCS#12 files only with the older SHA1/3DES protection.
  openssl pkcs12 -export -in "$crt" -inkey "$key" -out "$pfx" -passout pass: \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
fi
cert-sync --quiet --user "$crt"
echo "$pfx"
