#!/bin/sh
# Builds the web part, the stand-ins and the tests, then runs all tests under Mono with xunit's console runner.
set -e
cd "$(dirname "$0")"
dotnet build tests/AEListSearch.Tests.csproj -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
out=$(mktemp)
status=0
mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/AEListSearch.Tests.dll -parallel none "$@" > "$out" 2>&1 || status=$?
cat "$out"
# the plain closing line: N passed, N failed
grep -E '^\s*=== TEST EXECUTION SUMMARY|Total: ' "$out" | tail -1 | sed -E 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/' | {
  read total errors failed skipped && echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"; }
rm -f "$out"
exit $status
