#!/usr/bin/env bash
# Builds every project of CyleNia.sln into bin/ and runs the xunit tests under Mono (under xvfb-run where there is no display).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build CyleNia.sln -nologo -v q -clp:NoSummary
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
wrap=(); [ -n "${DISPLAY:-}" ] || wrap=(xvfb-run -a)
set +e
"${wrap[@]}" mono "$runner" bin/CyleNia.Tests.dll -noshadow -parallel none -xml bin/test-results.xml
rc=$?
set -e
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse('bin/test-results.xml').getroot().find('assembly')
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {a.get('skipped')} skipped")
PY
exit $rc
