#!/usr/bin/env bash
# Starts the built program under Mono with the given switch (none: the dashboard). ClamAV runs
# from clamav/ beside the program: on Linux that folder links Debian's clamscan and freshclam.
# --service runs under mono-service.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)/src/bin/Release/net48"
mkdir -p "$here/clamav"
ln -sf /usr/bin/clamscan "$here/clamav/clamscan.exe"
ln -sf /usr/bin/freshclam "$here/clamav/freshclam.exe"
export MONO_IOMAP=all
if [ "${1:-}" = "--service" ]; then exec mono-service --no-daemon "$here/RenveRio.exe" --service; fi
exec mono "$here/RenveRio.exe" "$@"
