#!/usr/bin/env bash
# Stand-in for the vendor's publishing side: usage publish.sh DIR BASEURL. Signs a new build of the
# stand-in app with the publisher's certificate (self-signed, made once) and writes the manifest.
set -euo pipefail
dir=$1
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$dir"
if [ ! -f "$dir/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Sample Softworks Company" \
        -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
fi
mcs -out:"$dir/unsigned.exe" "$here/MeltalioApp/App.cs" >/dev/null
rm -f "$dir/MeltalioApp.exe"
osslsigncode sign -certs "$dir/cert.pem" -key "$dir/key.pem" -in "$dir/unsigned.exe" -out "$dir/MeltalioApp.exe" >/dev/null
rm "$dir/unsigned.exe"
sum=$(sha256sum "$dir/MeltalioApp.exe" | cut -d' ' -f1)
printf '{"url": "%s/MeltalioApp.exe", "sha256": "%s"}\n' "$2" "$sum" > "$dir/manifest.json"
