#!/usr/bin/env bash
# Builds the dialog, its tests and the stand-in installer, serves that installer from the stand-in
# host on https://localhost/ and points the dialog's setting at it; `./run.sh test` then runs the
# tests, `./run.sh` opens the dialog, both under the current DISPLAY.
set -e
cd "$(dirname "$0")"
dotnet build tests -o out -nologo -v q
mkdir -p out/www
mcs -nologo -out:out/www/ElviFen-Setup.exe stubs/Setup.cs
# A subject of its own keeps Mono from checking this certificate against an earlier checkout's.
if [ ! -f out/cert.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout out/key.pem -out out/cert.pem -days 365 \
    -subj "/CN=localhost/O=ElviFen stand-in $(date +%s%N)" -addext subjectAltName=DNS:localhost 2>/dev/null
  cert-sync --user out/cert.pem >/dev/null
fi
python3 stubs/host.py out/www out/cert.pem out/key.pem & trap "kill $!" EXIT
export WEBSETUP_URL=https://localhost/ElviFen-Setup.exe WEBSETUP_SIZE=$(stat -c %s out/www/ElviFen-Setup.exe)
export WEBSETUP_SHA256=$(sha256sum out/www/ElviFen-Setup.exe | cut -c1-64)
sleep 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^[^/]*//')
if [ "${1:-}" = test ]; then mono "$packages"xunit.runner.console/2.9.3/tools/net48/xunit.console.exe out/Tests.dll
else mono out/WebSetup.exe; fi
