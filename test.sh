#!/usr/bin/env bash
# Builds and runs the tests under Mono, as the program runs here (see README).
set -e
cd "$(dirname "$0")"
./setup.sh
export MONO_IOMAP=all LANG=C.UTF-8 PATH="$PWD/stubs:$PATH"
if [ -z "$DISPLAY" ]; then exec xvfb-run -a -s "-screen 0 1280x800x24" dotnet test tests/GaltaLia.Tests "$@"; fi
exec dotnet test tests/GaltaLia.Tests "$@"
