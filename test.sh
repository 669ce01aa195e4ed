#!/usr/bin/env bash
# Builds and runs all tests on a clean checkout, with the same stand-ins as start.sh: the stubs are
# built (stubs/build.sh) and put on PATH (explorer.exe) and LD_LIBRARY_PATH (user32.dll, xinput1_4.dll).
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
bash "$root/stubs/build.sh"
export PATH="$root/stubs/bin:$PATH" LD_LIBRARY_PATH="$root/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
dotnet test "$root/tests/LorbeNex.Tests/LorbeNex.Tests.csproj" "$@"
