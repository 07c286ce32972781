#!/bin/sh
# Builds the add-in if needed and starts the stand-in Inventor on the documents named:
#   ./inventor.sh [FILE…]
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build -nologo -v q -clp:ErrorsOnly "$here/AutoSaveExpert/AutoSaveExpert.csproj" >&2
out="$here/AutoSaveExpert/bin/Debug/net48"
export PATH="$here/stubs/bin:$PATH"
set -- mono "$out/Inventor.exe" "$out/AutoSaveExpert.addin" "$@"
[ -n "$DISPLAY" ] || set -- xvfb-run -a -s -noreset "$@"
exec "$@"
