#!/usr/bin/env bash
# Starts the host here: builds it, starts the FT-991A's stand-in at $FT991A_PATH (default /tmp/ft991a; its log
# beside it, as $FT991A_PATH.log), makes sure the settings folder exists, and runs the host's own executable
# with the modem-line shim preloaded and the options given, unchanged. When the host exits (and the host it
# relaunched on a restart), the stand-in is ended.
set -euo pipefail
cd "$(dirname "$0")/.."
radio_path=${FT991A_PATH:-/tmp/ft991a}
out=$PWD/src/bin/Debug/net10.0

dotnet build -nologo -v quiet HamPalHost.slnx >&2
mkdir -p "${XDG_CONFIG_HOME:-$HOME/.config}"

rm -f "$radio_path.log"
stubs/RadioStandIn/bin/Debug/net10.0/RadioStandIn "$radio_path" > "$radio_path.log" 2>&1 &
radio=$!
trap 'kill $radio 2>/dev/null' EXIT
until grep -q "CAT port at" "$radio_path.log" 2>/dev/null; do
    kill -0 $radio || exit 1
    sleep 0.1
done

status=0
LD_PRELOAD=$out/ptymodem.so "$out/HamPalHost" "$@" || status=$?
while pgrep -f "^$out/HamPalHost" > /dev/null; do sleep 1; done
exit $status
