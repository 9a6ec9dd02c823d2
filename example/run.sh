#!/usr/bin/env bash
# Builds CSharpImpl and the native host, finds the .NET runtime folder, and runs the host on the
# .NET assembly given: it prints that assembly's name, references, classes and methods.
set -euo pipefail
if [ $# -ne 1 ]; then
  echo "usage: $0 PATH.dll" >&2
  exit 2
fi
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/bin"
dotnet build "$here/../src" -c Release -o "$here/bin/lib" -v q > "$here/bin/build.log" || { cat "$here/bin/build.log" >&2; exit 1; }
gcc -O2 -Wall -o "$here/bin/host" "$here/host.c" -ldl
runtime=$(dotnet --list-runtimes | awk '$1 == "Microsoft.NETCore.App" { folder = substr($3, 2, length($3) - 2) "/" $2 } END { print folder }')
"$here/bin/host" "$runtime" "$here/bin/lib/CSharpImpl.dll" "$1"
