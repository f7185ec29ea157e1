#!/bin/sh
# Stand-in for the platform's services: makes the TLS certificates of the Service Bus stand-in,
# written for tests and tries on this machine. Idempotent. Writes certs/ (git-ignored) beside this script:
# a CA (ca.crt, ca.key; the .pfx files use the older encryption that Mono reads) and a server certificate for 127.0.0.1 (server.pfx, no password), and
# a client certificate for syslog over TLS (client.pfx, password "standin"), and
# installs the CA into the system store (Debian's hook runs cert-sync, so Mono trusts it too).
set -e
dir="$(cd "$(dirname "$0")" && pwd)/certs"
mkdir -p "$dir"
cd "$dir"
if [ ! -f server.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Platform Stand-in Test CA" \
    -keyout ca.key -out ca.crt -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=127.0.0.1" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=DNS:127.0.0.1,IP:127.0.0.1,DNS:localhost\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile server.ext -out server.crt 2>/dev/null
  openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -inkey server.key -in server.crt -certfile ca.crt -passout pass: -out server.pfx
  echo "made $dir/server.pfx"
fi
if [ ! -f client.pfx ]; then
  openssl req -newkey rsa:2048 -nodes -subj "/CN=importer-client" -keyout client.key -out client.csr 2>/dev/null
  printf 'extendedKeyUsage=clientAuth\n' > client.ext
  openssl x509 -req -in client.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile client.ext -out client.crt 2>/dev/null
  openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -inkey client.key -in client.crt -certfile ca.crt -passout pass:standin -out client.pfx
  echo "made $dir/client.pfx"
fi
target=/usr/local/share/ca-certificates/platform-stand-in-ca.crt
if [ "$(id -u)" = 0 ]; then
  if ! cmp -s ca.crt "$target"; then
    cp ca.crt "$target"
    update-ca-certificates >/dev/null 2>&1 || update-ca-certificates
    # Debian's hook does not always reach Mono's store: sync it here too.
    if command -v cert-sync >/dev/null; then cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null; fi
    echo "installed the stand-in CA into the system store (and Mono's, via cert-sync)"
  fi
elif command -v cert-sync >/dev/null; then
  cert-sync --user "$dir/ca.crt" >/dev/null && echo "installed the stand-in CA into Mono's user store"
else
  echo "not root: trust $dir/ca.crt yourself" >&2
fi
