#!/usr/bin/env bash
# Builds and starts GalsaLia Edit with its stand-ins: the server stand-in (stubs/Server) in the
# background on 127.0.0.1:5080, then the program under Mono (under Xvfb where there is no display).
set -euo pipefail
cd "$(dirname "$0")"

dotnet build src -v q -nologo
. stubs/start-stand-ins.sh

cd src/bin/Debug/net48
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
    mono CalroLia.exe
else
    # A tray from Debian's packages holds the icon on the virtual display.
    command -v trayer >/dev/null || DEBIAN_FRONTEND=noninteractive apt-get install -y -qq trayer
    xvfb-run -a -s "-screen 0 1280x1024x24" bash -c \
        'trayer --edge top --align right --widthtype request --height 32 & exec mono CalroLia.exe'
fi
