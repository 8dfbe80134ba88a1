#!/usr/bin/env bash
# Stand-in for the IxneVik installer, for development off Windows. It prepares a development
# setup in .dev/ (git-ignored), made anew on each run, then starts the service in the foreground
# in --console mode:
#   data/       DataPath (mode 0700) with staging/ and a random 32-byte client.key
#   database/   the definitions folder, empty until the service's first update fills it
#   engine/     the libclamav 1.5.4 stand-in built as libclamav.dll, and Debian's clamscan linked
#               beside it, so that one EnginePath serves both engines
#   worker/     the engine worker published as a single file, so that its pin covers all its code
#   freshclam.conf  whose only source is stubs/definitions/, the stand-in for ClamAV's mirror
#   service.json    absolute paths, both SHA-256 pins and AutoUpdateDefinitions
# Options: --cli uses ClamAV's command-line scanner instead of the resident worker (no worker
# fields); --prepare-only stops after the preparation (the tests use it).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dev="$root/.dev"
cli=false
start=true
for option in "$@"; do
  case "$option" in
    --cli) cli=true ;;
    --prepare-only) start=false ;;
    *) echo "usage: stubs/start.sh [--cli] [--prepare-only]" >&2; exit 2 ;;
  esac
done

rm -rf "$dev"
install -d -m 700 "$dev/data" "$dev/data/staging"
head -c 32 /dev/urandom > "$dev/data/client.key"
chmod 600 "$dev/data/client.key"
mkdir -p "$dev/database" "$dev/engine"

gcc -shared -fPIC -O2 -Wall -o "$dev/engine/libclamav.dll" "$root/stubs/libclamav/clamav-1.5.4.c" -lclamav
ln -s "$(command -v clamscan)" "$dev/engine/clamscan"
dotnet publish "$root/IxneVik.EngineWorker" -c Release --use-current-runtime --self-contained false \
  -p:PublishSingleFile=true -p:DebugType=none -o "$dev/worker" --nologo -v quiet

cat > "$dev/freshclam.conf" <<EOF
DatabaseOwner $(id -un)
DNSDatabaseInfo no
# freshclam requires a mirror; none is contacted while every official database is excluded.
PrivateMirror 127.0.0.1
ExcludeDatabase main
ExcludeDatabase daily
ExcludeDatabase bytecode
DatabaseCustomURL file://$root/stubs/definitions/ixnevik-test.ndb
EOF

worker=""
if ! $cli; then
  worker=$(printf ',\n  "workerPath": "%s",\n  "workerSha256": "%s",\n  "librarySha256": "%s"' \
    "$dev/worker/IxneVik.EngineWorker" \
    "$(sha256sum "$dev/worker/IxneVik.EngineWorker" | cut -d' ' -f1)" \
    "$(sha256sum "$dev/engine/libclamav.dll" | cut -d' ' -f1)")
fi
cat > "$dev/service.json" <<EOF
{
  "enginePath": "$dev/engine/clamscan",
  "databasePath": "$dev/database",
  "dataPath": "$dev/data",
  "clientSid": "S-1-5-32-545",
  "freshClamPath": "$(command -v freshclam)",
  "freshClamConfigPath": "$dev/freshclam.conf",
  "autoUpdateDefinitions": true$worker
}
EOF

if $start; then
  exec dotnet run --project "$root/IxneVik.Service" -- --console --config "$dev/service.json"
fi
