#!/usr/bin/env bash
# Installs what is missing (Debian), builds the connector, the stand-ins of stubs/ and the tests, and
# runs the tests under Mono and Xvfb with a fresh registry, HOME and devices folder.
set -euo pipefail
cd "$(dirname "$0")"
missing=$(for p in mono-devel libmono-system-windows-forms4.0-cil xvfb xauth gcc; do
  dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
dotnet build tests/JalvaNor.UsbConnector.Tests -c Release -nologo -v q
run=$(mktemp -d)
trap 'rm -rf "$run"' EXIT
export STUB_USB_DEVICES=$run/devices MONO_REGISTRY_PATH=$run/registry
source stubs/env.sh
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
HOME=$run LD_PRELOAD=$STUB_PRELOAD xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/JalvaNor.UsbConnector.Tests/bin/Release/net48/JalvaNor.UsbConnector.Tests.dll -noshadow | tee "$run/out" || status=$?
grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$run/out" | tail -1 |
  awk -F'[:,] ' '{ print $2 - $4 - $6 - $8 " passed, " $4 + $6 " failed, " $8 " skipped" }'
exit "${status:-0}"
