#!/usr/bin/env bash
# Starts the launcher against the stand-ins: the wintrust stand-in beside Bootstrap.exe, and
# stubs/published, served on loopback as the vendor's asset server. Delete stubs/published to
# publish an update.
set -euo pipefail
cd "$(dirname "$0")/.."
out=src/Bootstrap/bin/Debug/net48
pub=stubs/published
port=8765
dotnet build src/Bootstrap -nologo -v q
gcc -shared -fPIC -o $out/libwintrust.so stubs/wintrust/wintrust.c
[ -f $pub/manifest.json ] || bash stubs/publish.sh $pub http://127.0.0.1:$port
python3 -m http.server $port --bind 127.0.0.1 --directory $pub >/dev/null 2>&1 &
trap 'kill $!' EXIT
until (echo >/dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done
export MELTALIO_MANIFEST=http://127.0.0.1:$port/manifest.json WINTRUST_CAFILE=$pub/cert.pem
if [ -n "${DISPLAY:-}" ]; then mono $out/Bootstrap.exe; else xvfb-run -a mono $out/Bootstrap.exe; fi
