#!/usr/bin/env bash
# Builds the program, its stand-ins and the tests, starts the server stand-in and runs the tests
# under Mono (and Xvfb where there is no display). Installs Mono and Xvfb when they are missing.
set -euo pipefail
cd "$(dirname "$0")/.."

missing=()
command -v mono >/dev/null || missing+=(mono-complete)
command -v xvfb-run >/dev/null || missing+=(xvfb xauth)
if ((${#missing[@]})); then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}"
fi

dotnet build stubs/Server -c Release -v q -nologo
dotnet build tests -v q -nologo

logs=$(mktemp -d)
dotnet stubs/Server/bin/Release/net10.0/GalsaLiaServer.dll --urls http://127.0.0.1:5080 >"$logs/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 60); do
    curl -sf http://127.0.0.1:5080/autoupdate/version.json >/dev/null && break
    sleep 0.5
done

# The runner is copied beside the tests, so the program's start-up folder (the pickup folder's
# parent) is inside the build output.
cp -r "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/." tests/bin/Debug/net48/
runner=xunit.console.exe
cd tests/bin/Debug/net48
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
    timeout 1200 mono "$runner" CalroLia.Tests.dll
else
    timeout 1200 xvfb-run -a -s "-screen 0 1280x1024x24" mono "$runner" CalroLia.Tests.dll
fi
