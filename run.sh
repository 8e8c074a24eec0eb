#!/usr/bin/env bash
# Starts GaltaLia.exe under Mono with what it needs here: Windows paths (MONO_IOMAP), a UTF-8
# locale for libarchive, stubs/ on PATH, and Xvfb when there is no display.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
exe="$here/src/bin/Release/net48/GaltaLia.exe"
if [ ! -f "$exe" ] || [ -n "$(find "$here/src" "$here/stubs" -newer "$exe" -name '*.c*' -print -quit)" ]; then
  dotnet build -c Release "$here/src" -v q -nologo >&2
fi
export MONO_IOMAP=all LANG=C.UTF-8 PATH="$here/stubs:$PATH"
if [ -z "$DISPLAY" ]; then exec xvfb-run -a -s "-screen 0 1280x800x24" mono "$exe" "$@"; fi
exec mono "$exe" "$@"
