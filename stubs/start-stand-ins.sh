# Sourced by start.sh and tests/run.sh from the repository's root: installs Mono and Xvfb when they are
# missing, builds the server stand-in and starts it in the background on 127.0.0.1:5080 (the address
# src/App.config names), stopping it when the calling script exits.
missing=()
command -v mono >/dev/null || missing+=(mono-complete)
command -v xvfb-run >/dev/null || missing+=(xvfb xauth)
if ((${#missing[@]})); then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}"
fi

dotnet build stubs/Server -c Release -v q -nologo
dotnet stubs/Server/bin/Release/net10.0/GalsaLiaServer.dll --urls http://127.0.0.1:5080 >"${SERVER_LOG:-/dev/stdout}" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 60); do
    curl -sf http://127.0.0.1:5080/autoupdate/version.json >/dev/null && break
    sleep 0.5
done
