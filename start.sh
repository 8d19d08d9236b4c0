#!/usr/bin/env bash
# Starts My Cocoa Tree here: Xvfb on :42 when there is no display, then (once per display) the
# openbox window manager, the desktop stand-in and the trayer tray, then the program (arguments
# are passed on).
set -u
cd "$(dirname "$0")"
out=src/bin/Release/net48
[ -f $out/MyCocoaTree.exe ] || dotnet build src/MyCocoaTree.csproj -c Release -nologo -v q || exit 1
if [ -z "${DISPLAY:-}" ]; then export DISPLAY=:42; Xvfb :42 -screen 0 1366x768x24 & sleep 1; fi
lock=/tmp/mycocoatree-display${DISPLAY//[^0-9.]/}
flock -n $lock.wm openbox 2>/dev/null &
flock -n $lock.desktop mono $out/WindowsStandIn.exe &
flock -n $lock.tray trayer --edge top --align right --widthtype request --height 28 --transparent false &
sleep 1
mono $out/MyCocoaTree.exe "$@"
