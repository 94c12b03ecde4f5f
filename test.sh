#!/bin/bash
# Builds everything and runs all tests: inside the lab network (stubs/lab), under Xvfb. As root.
set -e
cd "$(dirname "$0")"
dotnet build tests/LanviLia.Tests/LanviLia.Tests.csproj -v q -nologo
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -path '*net48*' -name xunit.console.exe | head -1)
stubs/lab up
trap 'stubs/lab down' EXIT
set +e
ip netns exec lanvilia xvfb-run -a -s '-screen 0 1400x900x24' \
    mono "$runner" tests/LanviLia.Tests/bin/Debug/net48/LanviLia.Tests.dll -noshadow -parallel none "$@" | tee /tmp/lanvilia-tests.log
status=${PIPESTATUS[0]}
# The runner's summary as one plain line: "N passed, N failed".
grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' /tmp/lanvilia-tests.log | tail -1 |
    awk -F'[:,] *' '{ printf "%d passed, %d failed, %d skipped\n", $2 - $4 - $6 - $8, $4 + $6, $8 }'
exit $status
