#!/bin/bash
# Starts a built program here on the stand-ins: the stand-in libraries, explorer/notepad on PATH,
# Xvfb (unless DISPLAY is set), and a fresh copy of a stand-in game folder, so a run never changes stubs/.
# usage: stubs/run.sh <FotG_R|FotG2|-|a game folder made earlier> <program.exe> [arguments; the word GAME stands for the copy]
set -e
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/build.sh"
work=$(mktemp -d /tmp/flightcontrol.XXXXXX)
game=-
if [ -d "$1" ]; then game=$(cd "$1" && pwd)
elif [ "$1" != - ]; then cp -r "$here/games/$1" "$work/game"; game="$work/game"; fi
exe=${2//GAME/$game}
shift 2
args=()
for a in "$@"; do args+=("${a//GAME/$game}"); done
export MONO_IOMAP=all LD_LIBRARY_PATH="$here/lib" LD_PRELOAD="$here/lib/libkernel32.so" PATH="$here/bin:$PATH"
export STUB_DEVICES=${STUB_DEVICES:-$work/devices.txt} STUB_SENDINPUT_LOG=${STUB_SENDINPUT_LOG:-$work/sendinput.log}
export STUB_FOREGROUND=${STUB_FOREGROUND:-$work/foreground} STUB_SHELL_LOG=${STUB_SHELL_LOG:-$work/shell.log}
[ -f "$STUB_DEVICES" ] || cp "$here/devices.txt" "$STUB_DEVICES"
echo "game copy: $game; stand-in devices and logs: $work" >&2
# A program that outlives its starter (the Launcher starts the bridge) needs a display of its own: set DISPLAY.
if [ -n "$DISPLAY" ]; then exec mono "$exe" "${args[@]}"; fi
exec xvfb-run -a mono "$exe" "${args[@]}"
