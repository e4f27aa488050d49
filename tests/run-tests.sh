#!/usr/bin/env bash
# Builds the solution and runs all tests under Mono (needs Mono, python3-aiosmtpd and the MariaDB of the README).
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build Clonet.slnx -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
mono "$runner" tests/ClonetTests/bin/Debug/net48/ClonetTests.dll -noappdomain -parallel none "$@" | tee /tmp/clonet-tests.out
status=${PIPESTATUS[0]}
set -e
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' /tmp/clonet-tests.out |
	while read -r total errors failed skipped; do echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"; done
exit "$status"
