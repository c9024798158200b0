#!/bin/sh
# Starts the stand-in for the VALDEVEL API and fiscal service (stubs/server.py) and VALDEVEL Print
# under Mono + Xvfb, pointed at it through VALDEVEL_API_URL. Port: VALDEVEL_STUB_PORT (8765).
here=$(cd "$(dirname "$0")" && pwd)
port=${VALDEVEL_STUB_PORT:-8765}
python3 "$here/server.py" "$port" & server=$!
trap 'kill $server' EXIT INT TERM
sleep 1
VALDEVEL_API_URL="http://127.0.0.1:$port/api/v2/" xvfb-run -a -s "-screen 0 1280x900x24" mono "$here/../build/VALDEVEL.Print.exe" "$@"
