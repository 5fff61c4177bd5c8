#!/bin/sh
# Builds out/ and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
command -v mono >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel; }
dotnet build tests/DoomsDay.Native.Tests.csproj
mono "$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/DoomsDay.Native.Tests.dll
