#!/usr/bin/env bash
# Starts the launcher here as an installed app would run: builds it, lays out under build/ the
# install that Velopack looks for, and runs it in build/run with the stand-ins of this folder.
# Its exit code is the launcher's.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
stubs=$root/stubs
build=$root/build
dotnet build "$root/src" -c Release -o "$build/bin" -nologo -v q >&2
[ -x "$build/pwsh/pwsh" ] || dotnet tool install PowerShell --version 7.6.10 --tool-path "$build/pwsh" >&2
# Velopack finds the install from the process's path: Update.exe in the parent folder and
# sq.version beside it. Under `mono x.exe` the process would be mono, so the launcher is bundled.
mkdir -p "$build/current" "$build/run/System32/WindowsPowerShell/v1.0"
cp "$stubs/Update.exe" "$build/"
cp "$stubs/sq.version" "$build/current/"
(cd "$build/bin" && mkbundle --simple -o "$build/current/Snapsave.Launcher" Snapsave.Launcher.exe --deps \
    -L /usr/lib/mono/4.5 -L /usr/lib/mono/4.5/Facades \
    --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config >/dev/null)
# Mono's Windows folder is "", so the launcher's PowerShell path is relative to build/run. Mono
# checks that path as written, backslash and all, then runs it with the backslash read as a folder
# separator: the folder WindowsPowerShell/v1.0 holds the stand-in and a link gives it both names.
# The bundle's app folder is build/run too.
cp "$stubs/startup.ps1" "$build/run/"
cp "$stubs/powershell.exe" "$build/run/System32/WindowsPowerShell/v1.0/"
ln -sfn WindowsPowerShell/v1.0 "$build/run/System32/WindowsPowerShell\\v1.0"
gcc -shared -fPIC -o "$build/libshell32.so" "$stubs/shell32.c"
export LD_LIBRARY_PATH=$build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export PATH=$build/pwsh:$PATH
cd "$build/run"
if [ -n "${DISPLAY:-}" ]; then
    exec "$build/current/Snapsave.Launcher" "$@"
fi
exec xvfb-run -a "$build/current/Snapsave.Launcher" "$@"
