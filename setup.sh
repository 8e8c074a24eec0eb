#!/usr/bin/env bash
# Installs what building, starting and testing need on Debian (again without harm), and builds
# the Linux stand-in library in stubs/.
set -e
cd "$(dirname "$0")"
need=()
for pkg in mono-complete xvfb libarchive13 gcc fonts-nanum p7zip-full libarchive-tools zip bzip2 xz-utils; do
  dpkg -s "$pkg" >/dev/null 2>&1 || need+=("$pkg")
done
if [ ${#need[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq "${need[@]}" >/dev/null
fi
gcc -shared -fPIC -O2 -Wall -o stubs/libwinstub.so stubs/winstub.c
chmod +x stubs/explorer.exe stubs/cmd.exe 2>/dev/null || true
