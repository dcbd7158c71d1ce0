#!/usr/bin/env bash
# Builds the program, its stand-ins and the tests, starts the server stand-in and runs the tests
# under Mono (and Xvfb where there is no display). Installs Mono and Xvfb when they are missing.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build tests -v q -nologo
SERVER_LOG=$(mktemp) . stubs/start-stand-ins.sh

# The runner is copied beside the tests, so the program's start-up folder (the pickup folder's
# parent) is inside the build output.
cp -r "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/." tests/bin/Debug/net48/
cd tests/bin/Debug/net48
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
    timeout 1200 mono xunit.console.exe CalroLia.Tests.dll
else
    timeout 1200 xvfb-run -a -s "-screen 0 1280x1024x24" mono xunit.console.exe CalroLia.Tests.dll
fi
