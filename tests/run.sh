#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, and runs every test under Xvfb (Mono's
# WinForms needs a display). Mono's %ProgramData% is /usr/share: run as root, the tests get a
# private empty /usr/share/PelveTra (a tmpfs in their own mount namespace).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/PelveTra.Tests.csproj -nologo -v q
out=tests/bin/Debug/net48
pkgs=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
runner=$(ls "$pkgs"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
cmd="cd $out && xvfb-run -a mono $runner PelveTra.Tests.dll -noshadow -noappdomain $*"
if [ "$(id -u)" = 0 ] && mkdir -p /usr/share/PelveTra && unshare -m true 2>/dev/null; then
    unshare -m bash -c "mount -t tmpfs none /usr/share/PelveTra && $cmd"
else
    bash -c "$cmd"
fi
