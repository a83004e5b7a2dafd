#!/usr/bin/env bash
# Builds the sender and starts it under Mono with the user32 stand-in. Without a DISPLAY it starts
# Xvfb on :99. Scanner keys are fed through the FIFO named by SCAN_REPEATER_FEED (default
# /tmp/scan-repeater-feed), e.g.  echo "1 ABC-123{ENTER}" > /tmp/scan-repeater-feed
# Arguments are passed to the program (--startup, --self-test-layout, ...).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src -c Release -v quiet -nologo >/dev/null
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  [ -e /tmp/.X11-unix/X99 ] || { Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 & sleep 1; }
fi
export SCAN_REPEATER_FEED="${SCAN_REPEATER_FEED:-/tmp/scan-repeater-feed}"
[ -p "$SCAN_REPEATER_FEED" ] || mkfifo "$SCAN_REPEATER_FEED"
exec mono src/bin/Release/net48/ScanRepeater.Sender.exe "$@"
