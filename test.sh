#!/usr/bin/env bash
# Builds every project of the solution and runs the tests under Mono (the tests target net48).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null 2>&1; then
  sudo_cmd=""; [ "$(id -u)" -ne 0 ] && sudo_cmd="sudo"
  $sudo_cmd apt-get update -q
  DEBIAN_FRONTEND=noninteractive $sudo_cmd apt-get install -y -q mono-complete
fi
dotnet build MelleVel.sln -c Release
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472" -name xunit.console.exe | head -n 1)
MONO_IOMAP=all mono "$runner" tests/MelleVel.Tests/bin/Release/net48/MelleVel.Tests.dll -noshadow -parallel none
