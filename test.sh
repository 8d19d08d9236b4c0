#!/usr/bin/env bash
# Builds My Cocoa Tree with its Windows stand-in, runs `MyCocoaTree.exe --self-test` under Xvfb on
# the desktop stand-in, prints the report (previews beside it in test-output/) and counts it.
set -u
cd "$(dirname "$0")"
dotnet build src/MyCocoaTree.csproj -c Release -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
out=$PWD/src/bin/Release/net48 report=$PWD/test-output/report.txt
rm -rf test-output && mkdir -p test-output
xvfb-run -a -s "-screen 0 1366x768x24" bash -c "mono '$out/WindowsStandIn.exe' 2>/dev/null & sleep 1; mono '$out/MyCocoaTree.exe' --self-test '$report'"
[ -f "$report" ] && cat "$report" || echo "FAIL: no report written" > "$report"
passed=$(grep -c '^PASS:' "$report") failed=$(grep -c '^FAIL:' "$report")
echo "$passed passed, $failed failed"
[ "$failed" = 0 ] && grep -q '^OVERALL: PASS' "$report"
