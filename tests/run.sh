#!/usr/bin/env bash
# Builds everything and runs the tests with xunit's console runner under Mono, in a virtual X display.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Quavavan.sln -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/bin/Debug/net48/Quavavan.Tests.dll -parallel none -noshadow "$@"
