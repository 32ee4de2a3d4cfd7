#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono and Xvfb.
set -eu
cd "$(dirname "$0")/.."
dotnet build Security.slnx -c Release -nologo -v q
bash tests/certyfikat.sh
export MONO_IOMAP=all LANG=pl_PL.UTF-8
xvfb-run -a -s "-screen 0 1024x768x24" mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
	tests/bin/Release/Security.Tests.dll -parallel none -noshadow "$@" || nKod=$?
exit ${nKod:-0}
