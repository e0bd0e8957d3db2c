#!/bin/sh
# Starts SelteVik here under Mono with its stand-ins: the JALROLIA service (test account
# ali@contoh.my / rahsia123; the sign-in code prints on this console), Windows' tools and DLLs.
# Every outside address points at this machine. Arguments pass on to SelteVik (e.g. --tray).
set -e
# Without a display the whole run, the instances a restart starts included, shares one Xvfb.
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a sh "$0" "$@"
cd "$(dirname "$0")/.."
stubs/build.sh
dotnet build src -nologo -v q
dotnet build stubs/JalroliaService -nologo -v q
state="${SELTEVIK_STUB_STATE:-$HOME/.local/share/SelteVik-stubs}"
mkdir -p "$state"
dotnet stubs/JalroliaService/bin/Debug/net10.0/JalroliaService.dll 5080 stubs/JalroliaService/accounts.txt 1.0.1 "$state/jalrolia-sessions.json" &
service=$!
trap 'kill $service' EXIT
export SELTEVIK_ACCOUNT_URL=http://127.0.0.1:5080/dmaps/api.php
export SELTEVIK_UPDATE_URL=http://127.0.0.1:5080/updates/latest
export SELTEVIK_PING_HOST=127.0.0.1
export PATH="$PWD/stubs/tools:$PATH" LD_LIBRARY_PATH="$PWD/stubs/win32/out" MONO_IOMAP=all
export LD_PRELOAD="$PWD/stubs/win32/out/libkernel32.so"
# Windows gives each user a %TEMP% of their own, which the system clean empties; Mono's is this
# machine's shared /tmp, so the run gets its own beside the stand-ins' state.
export TMPDIR="$state/Temp"
# Mono has no System32 (its folder path is ""), so the hosts file resolves under the working
# folder: SelteVik runs in a stand-in one holding an empty hosts file, away from this checkout.
mkdir -p "$TMPDIR" "$state/System32/drivers/etc"
touch "$state/System32/drivers/etc/hosts"
app="$PWD/src/bin/Debug/net48/SelteVik.exe"
cd "$state/System32"
# An instance that SelteVik restarts inherits its standard output, so the pipe closes, and the
# service stops, only once no SelteVik started here is still running.
mono "$app" "$@" | cat
