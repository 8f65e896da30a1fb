#!/usr/bin/env bash
# Builds the program and its tests for net48, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/RenveRio.Tests.csproj -c Release -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
MONO_IOMAP=all mono "$runner" tests/bin/Release/net48/RenveRio.Tests.dll -parallel none -noshadow | tee /tmp/renverio-tests.txt
grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' /tmp/renverio-tests.txt | tail -1 | awk -F'[:,] *' '{print "tests: " $2-$4-$6 " passed, " $6+$4 " failed"}'
