#!/usr/bin/env bash
# Starts the add-in as a user would: builds if needed, starts the MCP stand-in with the sample schedule in
# its folder, and runs the example host on the sample model (under $DISPLAY, or Xvfb when there is none).
# Settings and the stand-in's trusted certificate live in .run/, never in the user's own settings; the
# certificate an earlier start trusted is cleared first, so only the one the stand-in makes now is trusted.
set -euo pipefail
cd "$(dirname "$0")/.."
run="$PWD/.run"
mkdir -p "$run/mcp"
rm -rf "$run/config/.mono"
export XDG_CONFIG_HOME="$run/config" LANG="${LANG:-C.UTF-8}"
dotnet build example -nologo -v q >/dev/null
cp example/schedule.bimsched.json "$run/mcp/"
python3 stubs/mcp/server.py "$run/mcp" >"$run/mcp/link" &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 100); do [ -s "$run/mcp/link" ] && break; sleep 0.1; done
host=(mono example/bin/Debug/net48/Host.exe src/bin/Debug/net48/WelvoLin.Cpm.addin example/model.json "$(cat "$run/mcp/link")")
if [ -n "${DISPLAY:-}" ]; then "${host[@]}"; else xvfb-run -a "${host[@]}"; fi
