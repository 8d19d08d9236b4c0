#!/usr/bin/env bash
# Starts My Cocoa Tree here: Xvfb on :42 when there is no display, the desktop stand-in and the
# trayer tray when they are not running yet, then the program (arguments are passed on).
set -u
cd "$(dirname "$0")"
out=src/bin/Release/net48
[ -f $out/MyCocoaTree.exe ] || dotnet build src/MyCocoaTree.csproj -c Release -nologo -v q || exit 1
if [ -z "${DISPLAY:-}" ]; then export DISPLAY=:42; Xvfb :42 -screen 0 1366x768x24 & sleep 1; fi
pgrep -f WindowsStandIn.exe >/dev/null || { mono $out/WindowsStandIn.exe & }
pgrep -x trayer >/dev/null || { trayer --edge top --align right --widthtype request --height 28 --transparent false & }
sleep 1
mono $out/MyCocoaTree.exe "$@"
