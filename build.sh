#!/bin/bash
# Builds everything (the native solver stand-in, the solution) and runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/InteractiveSolver/bin
gcc -shared -fPIC -O2 -Wall -o stubs/InteractiveSolver/bin/libInteractiveSolverDLL.so stubs/InteractiveSolver/*.c -lm
dotnet build Krypton.slnx -c Release -nologo -v q
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -1)
status=0
xvfb-run -a mono "$runner" tests/Krypton.Tests/bin/Release/net48/Krypton.Tests.dll -noshadow -xml tests/Krypton.Tests/bin/results.xml || status=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("tests/Krypton.Tests/bin/results.xml").getroot().find("assembly")
total, failed = int(a.get("total")), int(a.get("failed")) + int(a.get("errors", 0))
print(f"{int(a.get('passed'))} passed, {failed} failed")
PY
exit $status
