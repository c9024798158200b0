#!/bin/sh
# Runs a command (e.g. VALDEVEL Setup) with the stand-in 1C platform in place, since the real
# platform can't be had here. Mono maps ProgramFiles to "" (so Setup looks for 1cv8/<version>/bin
# in the current folder) and ApplicationData to $XDG_CONFIG_HOME. This fills $VALDEVEL_1C
# (default /tmp/valdevel-1c) with the stand-in 1cv8.exe, the sample ibases.v8i and a sample file
# base, then runs the command there. Usage: stubs/with-1c.sh xvfb-run -a mono "$PWD/build/VALDEVEL.Setup.exe"
here=$(cd "$(dirname "$0")" && pwd)
: "${VALDEVEL_1C:=/tmp/valdevel-1c}"
mkdir -p "$VALDEVEL_1C/1cv8/8.3.24.1000/bin" "$VALDEVEL_1C/config/1C/1CEStart" "$VALDEVEL_1C/Магазин"
cp "$here/1cv8.exe" "$VALDEVEL_1C/1cv8/8.3.24.1000/bin/1cv8.exe"
cp "$here/ibases.v8i" "$VALDEVEL_1C/config/1C/1CEStart/ibases.v8i"
touch "$VALDEVEL_1C/Магазин/1Cv8.1CD"
export XDG_CONFIG_HOME="$VALDEVEL_1C/config"
cd "$VALDEVEL_1C" && exec "$@"
