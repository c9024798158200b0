#!/bin/sh
# Builds both programs and the tests, then runs the tests under Mono + Xvfb. CUPS with a queue
# named PDF (printer-driver-cups-pdf) must be running for the printing tests; .ci/run sets it up.
set -e
cd "$(dirname "$0")/.."
dotnet build tests -c Release
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools" -name xunit.console.exe -path '*net472*' | head -1)
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1280x900x24" mono "$runner" tests/bin/VALDEVEL.Tests.dll -parallel none "$@"
