#!/usr/bin/env bash
# Runs SelbeRia on this (non-Windows) machine against the stand-ins:
# publishes the program and the management API stand-in, writes the encrypted settings, copies the
# tool stand-ins into the install folder, starts the API stand-in, then runs `<run>/app/SelbeRia "$@"`
# (no argument: interactive mode; /install, /uninstall, which first writes an example payload.dat where none is).
# Env: SELBERIA_RUN (run folder, default /tmp/selberia-run), API_PORT (default: a free port),
#      SKIP_PUBLISH=1 (reuse the last published program and stand-in if present).
set -e

ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
RUN="${SELBERIA_RUN:-/tmp/selberia-run}"
mkdir -p "$RUN"
RUN="$(cd "$RUN" && pwd)"
APP="$RUN/app"

# Settings encryption of src/SelbeRia/Utilities/Crypto.cs
KEY=5345424552494144455244544f53454e534f52534552564943454b4559303031
IV=44524454534e53525356434956303031
encrypt() { openssl enc -aes-256-cbc -K "$KEY" -iv "$IV" -base64 -A; }

# Debug switches, strings of src/StringResources/StringTable.cs (keep in step with it):
# DEBUG_FLAG_FILE/DEBUG_FLAG_TEXT = keys 8978/9000, the flag file in the install folder and its content
# (Logger/AVLog CheckIfDebug: debug logging); DEBUG_ARG = key 9712, the command-line argument that
# makes the Scheduler cycle every 10 s (the flag file does not); passed only when no argument is given.
DEBUG_FLAG_FILE="debug.txt"
DEBUG_FLAG_TEXT="true"
DEBUG_ARG="--debug"

publish() {
    echo "publishing $1 to $2"
    dotnet publish "$1" -c Release -o "$2" --nologo > "$RUN/publish.log" 2>&1 || { cat "$RUN/publish.log"; exit 1; }
}
if [ "${SKIP_PUBLISH:-0}" != 1 ] || [ ! -x "$APP/SelbeRia" ] || [ ! -x "$RUN/api/ApiStandIn" ]; then
    publish "$ROOT/src/SelbeRia.csproj" "$APP"
    publish "$ROOT/stubs/ApiStandIn/ApiStandIn.csproj" "$RUN/api"
fi

# Fresh data folder of the API stand-in each start (collectors delete files under it).
rm -rf "$RUN/data"
cp -a "$ROOT/stubs/data" "$RUN/data"
rm -f "$RUN/data/requests.jsonl"

PORT="${API_PORT:-$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')}"
URL="http://127.0.0.1:$PORT/"

python3 - "$URL" "$RUN" <<'EOF' | encrypt > "$APP/conf.dat"
import json, sys
url, run = sys.argv[1], sys.argv[2]
s = {
    "password": "standin",
    "di": "5e1be21a-57a0-4d1e-9a11-000000000001",
    "diN": "5e1be21a-57a0-4d1e-9a11-000000000001",
    "externalipurl": url + "ip",
    "macroscanfolders": run + "/data/docs",
    "SysMonLogsEnabled": "true",
    # Sysmon's event-log folder; its default (%SystemRoot%\...) would be a folder under the working directory here
    "EventLogDirectory": run + "/sysmon",
    "hashpayloadurl": url + "hash-payload",
}
for name in ["defaultapibaseaddress", "agent_api_location", "CollectUrl", "apiserverbaseurl",
             "deviceplugin2url", "inventoryserverurl", "collectionapiurl", "collectionapilogpath"]:
    s[name] = url
for name in ["interval", "sysmoninterval", "eventloginterval", "indepthinterval", "macrointerval",
             "remediationinterval"]:
    s[name] = "1"
print(json.dumps(s))
EOF
printf '{}' | encrypt > "$APP/service.dat"
# /uninstall sends the manifest the installer left in payload.dat: an example one where there is none.
if [ "${1:-}" = /uninstall ] && [ ! -f "$APP/payload.dat" ]; then
    printf '{"manifest":"{\\"mode\\":\\"local\\"}"}' | encrypt > "$APP/payload.dat"
fi

if [ -n "$DEBUG_FLAG_FILE" ]; then
    printf '%s' "$DEBUG_FLAG_TEXT" > "$APP/$DEBUG_FLAG_FILE"
fi

# Office documents for the macro scan: one with a VBA project, one without.
mkdir -p "$RUN/data/docs"
python3 - "$RUN/data/docs" <<'EOF'
import os, sys, zipfile
docs = sys.argv[1]
doc = '<?xml version="1.0" encoding="UTF-8" standalone="yes"?><w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>stand-in</w:t></w:r></w:p></w:body></w:document>'
for name, macros in [("with-macros.docm", True), ("no-macros.docx", False)]:
    main = "application/vnd.ms-word.document.macroEnabled.main+xml" if macros else "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"
    types = '<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="xml" ContentType="application/xml"/><Default Extension="bin" ContentType="application/vnd.ms-office.vbaProject"/><Override PartName="/word/document.xml" ContentType="%s"/></Types>' % main
    with zipfile.ZipFile(os.path.join(docs, name), "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr("[Content_Types].xml", types)
        z.writestr("word/document.xml", doc)
        if macros:
            z.writestr("word/vbaProject.bin", b"\xd0\xcf\x11\xe0\xa1\xb1\x1a\xe1" + b"Attribute VB_Name = \"ThisDocument\"\r\nSub AutoOpen()\r\nEnd Sub\r\n")
EOF

# Tool stand-ins into the install folder, keeping sub-folders and run bits.
if [ -d "$ROOT/stubs/tools" ]; then
    cp -a "$ROOT/stubs/tools/." "$APP/"
fi

export SERVICES_STANDIN_DIR="$RUN/services"
export WMI_STANDIN_STATE="$RUN/wmi-state.json"
export PATH="$APP:$PATH"
mkdir -p "$SERVICES_STANDIN_DIR"

"$RUN/api/ApiStandIn" "$RUN/data" "$PORT" > "$RUN/api.log" 2>&1 < /dev/null &
API_PID=$!
trap 'kill "$API_PID" 2> /dev/null || true' EXIT
# No connection before it says it listens: a connection during HttpListener.Start can crash it (.NET on Linux).
for i in $(seq 100); do
    if grep -q '^listening on' "$RUN/api.log" && python3 -c 'import sys, urllib.request; urllib.request.urlopen(sys.argv[1], timeout=1)' "${URL}ip" 2> /dev/null; then
        break
    fi
    if ! kill -0 "$API_PID" 2> /dev/null || [ "$i" = 100 ]; then
        echo "the API stand-in did not start:" >&2
        cat "$RUN/api.log" >&2
        exit 1
    fi
    sleep 0.2
done
echo "API stand-in at $URL, requests recorded in $RUN/data/requests.jsonl"

ARGS=("$@")
if [ $# -eq 0 ] && [ -n "$DEBUG_ARG" ]; then
    ARGS=("$DEBUG_ARG")
fi
# The program runs as a service in session 0 and interactively in any other: give it a session of
# its own when this script was started in session 0 (as by a bare init).
PREFIX=()
if [ "$(cut -d' ' -f6 /proc/$$/stat)" = 0 ]; then
    PREFIX=(setsid)
fi
# Ctrl+C is for the program (it ends its run); this script then goes on, reports and cleans up.
trap : INT
rc=0
"${PREFIX[@]}" "$APP/SelbeRia" "${ARGS[@]}" || rc=$?
echo "requests recorded in $RUN/data/requests.jsonl"
exit $rc
