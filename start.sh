#!/usr/bin/env bash
# Builds and starts GalsaLia Edit with its stand-ins: the server stand-in (stubs/Server) in the
# background on 127.0.0.1:5080, then the program under Mono (under Xvfb where there is no display).
set -euo pipefail
cd "$(dirname "$0")"

missing=()
command -v mono >/dev/null || missing+=(mono-complete)
command -v xvfb-run >/dev/null || missing+=(xvfb xauth)
if ((${#missing[@]})); then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}"
fi

dotnet build stubs/Server -c Release -v q -nologo
dotnet build src -v q -nologo

dotnet stubs/Server/bin/Release/net10.0/GalsaLiaServer.dll --urls http://127.0.0.1:5080 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 60); do
    curl -sf http://127.0.0.1:5080/autoupdate/version.json >/dev/null && break
    sleep 0.5
done

cd src/bin/Debug/net48
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
    mono CalroLia.exe
else
    xvfb-run -a -s "-screen 0 1280x1024x24" mono CalroLia.exe
fi
