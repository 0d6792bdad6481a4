#!/bin/bash
# Builds every project, runs the tests under Mono and ends with the line "N passed, N failed".
cd "$(dirname "$0")"
dotnet build MovieMaker.PreviewService.slnx -c Release || exit 1
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
output=$(mktemp)
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/MovieMaker.PreviewService.Tests.dll -noappdomain | tee "$output"
status=${PIPESTATUS[0]}
read -r total errors failed skipped <<< "$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$output" | tail -1 | grep -o '[0-9]\+' | tr '\n' ' ')"
rm -f "$output"
echo "$((${total:-0} - ${errors:-0} - ${failed:-0} - ${skipped:-0})) passed, $((${errors:-0} + ${failed:-0})) failed"
exit "$status"
