#!/usr/bin/env bash
# Builds, makes a run folder with the bench's starting values (stubs/bench.txt), and runs the
# float program there with the serial-device bench: standard input goes to the console port,
# the console and the motor commands are shown, the program's own output goes to cpf.out.
# Usage: ./run.sh [run folder]   (default run/<date and time>)
set -e
top=$(cd "$(dirname "$0")" && pwd)
dotnet build "$top/CPF.sln" -nologo -v q >&2
run=${1:-$top/run/$(date +%Y%m%dT%H%M%S)}
mkdir -p "$run"
[ -f "$run/bench.txt" ] || cp "$top/stubs/bench.txt" "$run/"
cd "$run"
echo "run folder: $run" >&2
exec dotnet "$top/stubs/Bench/bin/Debug/net10.0/Bench.dll" dotnet "$top/001_CPF/bin/Debug/net10.0/CPF.dll"
