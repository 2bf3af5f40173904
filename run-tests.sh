#!/bin/bash
# Builds everything and runs every test under Xvfb, with the xunit runner started from beside the
# built program (build/app), so the tests meet it as the start command lays it out.
set -eu
cd "$(dirname "$0")"
./build.sh
dotnet build tests/BatchPrinter.Tests/BatchPrinter.Tests.csproj -c Release -nologo -v q
cp "$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')"/xunit.runner.console/2.9.3/tools/net48/* build/app/
bash stubs/setup-printer.sh >/dev/null
if ! (exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null; then
  python3 stubs/license-server/server.py --port 8765 >/dev/null 2>&1 &
  server=$!; trap 'kill $server' EXIT
fi
export MONO_IOMAP=all
set +e
xvfb-run -a -s "-screen 0 1600x1000x24" mono build/app/xunit.console.exe build/app/BatchPrinter.Tests.dll \
    -noappdomain -parallel none "$@" | tee build/test-output.txt
rc=${PIPESTATUS[0]}
# The plain closing line: "tests: N passed, N failed".
awk -F'[:,] *' '/Total: /{print "tests: " ($2-$4-$6-$8) " passed, " ($4+$6) " failed"}' build/test-output.txt
exit $rc
