#!/usr/bin/env bash
# Stand-in for the maker's download site www.melsavan3000.example (run as root):
#   stubs/update-site.sh FILE VERSION
# publishes FILE as /downloads/quatatec/MelsavanConnettore-VERSION-Setup.exe with a manifest
# /downloads/quatatec/aggiornamenti.json signed by stubs/release-key.pem, in the form that
# Updates.Verify reads, then serves the site over HTTPS on 127.0.0.1:443 until it is stopped.
# Once per machine it makes the site's self-signed certificate and maps the name to 127.0.0.1 in
# /etc/hosts: that setting points the program's fixed address at this machine. Each run trusts the
# certificate for Mono (cert-sync --user), for the user who runs it.
set -e
[ $# -eq 2 ] || { echo "Uso: stubs/update-site.sh FILE VERSION" >&2; exit 2; }
file=$(realpath "$1"); version=$2; key=$(realpath "$(dirname "$0")/release-key.pem")
host=www.melsavan3000.example
certs=/etc/ssl/melsavan-update-site
site=/var/tmp/melsavan-update-site
if [ ! -f "$certs/cert.pem" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$host" -addext "subjectAltName=DNS:$host" \
    -keyout "$certs/key.pem" -out "$certs/cert.pem" 2>/dev/null
fi
cert-sync --user "$certs/cert.pem" >/dev/null
grep -q "[[:space:]]$host" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
mkdir -p "$site/downloads/quatatec"
name="MelsavanConnettore-$version-Setup.exe"
cp "$file" "$site/downloads/quatatec/$name"
sha=$(sha256sum "$file" | cut -d' ' -f1)
printf '{"version":"%s","url":"https://%s/downloads/quatatec/%s","sha256":"%s","notes":"Versione %s pubblicata dal sito di prova."}' \
  "$version" "$host" "$name" "$sha" "$version" > "$site/payload.json"
signature=$(openssl dgst -sha256 -sign "$key" "$site/payload.json" | base64 -w0)
printf '{"payload":"%s","signature":"%s"}' "$(base64 -w0 "$site/payload.json")" "$signature" > "$site/downloads/quatatec/aggiornamenti.json"
cd "$site"
exec openssl s_server -accept 443 -cert "$certs/cert.pem" -key "$certs/key.pem" -WWW -quiet
