#!/usr/bin/env bash
# Builds everything (CommonUtils, the stand-ins, GarleTro, the tests) and runs the tests under Mono + Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/GarleTro.Tests.csproj -c Debug -v q -nologo
for out in src/bin/Debug/net48 tests/bin/Debug/net48; do sh stubs/build.sh "$out"; done
log=$(mktemp)
set +e
xvfb-run -a dotnet test tests/GarleTro.Tests.csproj -c Debug --no-build -v q -nologo "$@" | tee "$log"
status=${PIPESTATUS[0]}
set -e
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/tests: \2 passed, \1 failed/p' "$log"
rm -f "$log"
exit "$status"
