#!/usr/bin/env bash
# Builds the dialog and its tests; `./run.sh test` runs the tests, `./run.sh` opens the dialog, both
# under the current DISPLAY.
set -e
cd "$(dirname "$0")"
dotnet build tests -o out -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^[^/]*//')
if [ "${1:-}" = test ]; then exec mono "$packages"xunit.runner.console/2.9.3/tools/net48/xunit.console.exe out/Tests.dll; fi
exec mono out/WebSetup.exe
