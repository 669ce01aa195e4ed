#!/usr/bin/env bash
# Builds the stand-ins in stubs/: user32.dll and xinput1_4.dll (stand-ins for Windows' own, built
# with gcc into stubs/lib), and the stand-in disc image in stubs/game, generated rather than committed:
# a .cue and its track-1 .bin of whole 2,352-byte sectors, of the size and MD5 that game.toml names.
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$stubs/lib"
gcc -shared -fPIC -O2 -o "$stubs/lib/user32.dll" "$stubs/user32.c"
gcc -shared -fPIC -O2 -o "$stubs/lib/xinput1_4.dll" "$stubs/xinput.c"

sectors=100000
bin="$stubs/game/LORVAVEX Mayhem (Europe) (Track 1).bin"
# An image of the right size is kept, so its MD5 cached in launcher.json stays valid.
if [ "$(stat -c %s "$bin" 2>/dev/null || echo 0)" != "$((sectors * 2352))" ]; then
    python3 - "$bin" "$sectors" <<'PY'
import sys
path, sectors = sys.argv[1], int(sys.argv[2])
sync = b"\x00" + b"\xff" * 10 + b"\x00"
with open(path, "wb") as out:
    for n in range(sectors):
        lba = n + 150
        bcd = lambda v: (v // 10) << 4 | v % 10
        header = bytes([bcd(lba // 4500), bcd(lba // 75 % 60), bcd(lba % 75), 2])
        out.write(sync + header + (n.to_bytes(4, "little") * 584))
PY
fi
printf 'FILE "%s" BINARY\n  TRACK 01 MODE2/2352\n    INDEX 01 00:00:00\n' "$(basename "$bin")" > "$stubs/game/LORVAVEX Mayhem (Europe).cue"
