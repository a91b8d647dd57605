#!/usr/bin/env bash
# Builds everything (CommonUtils, the stand-ins, GarleTro, the tests) and runs the tests under Mono + Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/GarleTro.Tests.csproj -c Debug -v q -nologo
for out in src/bin/Debug/net48 tests/bin/Debug/net48; do sh stubs/build.sh "$out"; done
xvfb-run -a dotnet test tests/GarleTro.Tests.csproj -c Debug --no-build -v q -nologo "$@"
