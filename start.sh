#!/bin/bash
# Starts the downloader under Mono with its stand-ins (build first: see README.md).
# The stand-in server (stubs/server) is started on 127.0.0.1:8650 unless something listens there.
# Arguments are handed to the program (-s, -e, -eda, -ecm, -eca, -est, -c).
here=$(cd "$(dirname "$0")" && pwd)
if ! (exec 3<>/dev/tcp/127.0.0.1/8650) 2>/dev/null; then
    (cd "$here/stubs/server/bin/Debug/net48" && exec mono StandInServer.exe 8650 data "${STANDIN_PAUSE:-0}" >/tmp/standin-server.log 2>&1 &)
    for _ in 1 2 3 4 5 6 7 8 9 10; do
        (exec 3<>/dev/tcp/127.0.0.1/8650) 2>/dev/null && break
        sleep 0.5
    done
fi
export MONO_IOMAP=all
exec mono "$here/src/bin/Debug/net48/Downloader.exe" "$@"
