#!/bin/bash
# Starts the program: sets up the CUPS printer stand-in and the license server stand-in when
# missing, builds when needed, then runs the exe under Mono with the given files.
args=(); for a in "$@"; do args+=("$(realpath -m -- "$a")"); done
cd "$(dirname "$0")"
[ -f build/app/BatchPrinter.exe ] || ./build.sh || exit 1
bash stubs/setup-printer.sh >/dev/null || exit 1
port=8765
if ! (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then
  nohup python3 stubs/license-server/server.py --port $port >/dev/null 2>&1 &
fi
grep -qs '^licenseServer=' build/app/settings.ini || echo "licenseServer=http://127.0.0.1:$port/validate" >> build/app/settings.ini
export MONO_IOMAP=all
exec mono build/app/BatchPrinter.exe "${args[@]}"
