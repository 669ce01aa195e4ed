#!/usr/bin/env bash
# Starts LorbeNex here against the stand-in game in stubs/game: builds the stand-ins (stubs/build.sh)
# and the launcher, points launcher.json's GameExe (beside the built launcher) at the stand-in game,
# and runs the launcher with the stand-ins on PATH (explorer.exe) and LD_LIBRARY_PATH (user32.dll,
# xinput1_4.dll). Its arguments are passed on: --self-test [disc], --capture-screenshots [folder].
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
bash "$root/stubs/build.sh"
dotnet build "$root/src/LorbeNex.csproj" -c Release -nologo -v q -clp:ErrorsOnly
out="$root/src/bin/Release/net10.0"
python3 - "$out/launcher.json" "$root/stubs/game/LORVAVEXMayhem_Recompiled.exe" <<'PY'
import json, sys
path, exe = sys.argv[1:]
try:
    state = json.load(open(path))
except (OSError, ValueError):
    state = None
state = state if isinstance(state, dict) else {}
state["GameExe"] = exe
json.dump(state, open(path, "w"), indent=2)
PY
export PATH="$root/stubs/bin:$PATH" LD_LIBRARY_PATH="$root/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec "$out/LorbeNex" "$@"
