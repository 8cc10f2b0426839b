#!/usr/bin/env bash
# Starts PelveTra against the Google stand-in: builds, seeds the stand-in data folder
# (PELVETRA_STANDIN_DIR, default ~/.pelvetra-standin) on first use, serves it on 127.0.0.1:PORT
# (default 8765), points the program's settings at it, puts the test service account into
# %ProgramData%/PelveTra/config.json (Mono: /usr/share/PelveTra) when there is no config yet,
# and runs the program under Xvfb (display :77 unless DISPLAY is set).
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
port=${PORT:-8765}
export PELVETRA_STANDIN_DIR=${PELVETRA_STANDIN_DIR:-$HOME/.pelvetra-standin}
dotnet build "$top/src/PelveTra.csproj" -nologo -v q
cd "$top/src/bin/Debug/net48"
[ -d "$PELVETRA_STANDIN_DIR/domains" ] || mono GoogleStandIn.exe seed
mono GoogleStandIn.exe serve "$port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sed -i -e '/name="GoogleApiBaseUri"/{n;s|<value>.*</value>|<value>http://127.0.0.1:'"$port"'/</value>|}' \
       -e '/name="TokenServerUrl"/{n;s|<value>.*</value>|<value>http://127.0.0.1:'"$port"'/token</value>|}' PelveTra.exe.config
appdata=/usr/share/PelveTra
mkdir -p "$appdata"
[ -f "$appdata/config.json" ] || echo '{ "serviceAccountEmail": "backup@standin.iam.gserviceaccount.com", "p12FilePath": "'"$top"'/stubs/test-key.p12" }' > "$appdata/config.json"
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :77 -screen 0 1280x800x24 >/dev/null 2>&1 &
    xvfb=$!
    trap 'kill $server $xvfb 2>/dev/null' EXIT
    export DISPLAY=:77
    sleep 1
fi
mono PelveTra.exe
