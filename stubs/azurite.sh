#!/usr/bin/env bash
# Stand-in for Azure Blob Storage: Azurite, the Azure Storage emulator from the npm registry.
# `azurite.sh start` installs it (npm ci), starts only its blob service on 127.0.0.1:10000 with its
# data in a temporary folder, and waits until it answers; `azurite.sh stop` stops it again.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state="$here/.azurite"

case "${1:-}" in
  start)
    [ -x "$here/node_modules/.bin/azurite-blob" ] || npm ci --prefix "$here" --no-audit --no-fund --loglevel=error
    mkdir -p "$state"
    data=$(mktemp -d)
    "$here/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 --location "$data" \
      --skipApiVersionCheck --disableTelemetry --silent >"$data/azurite.log" 2>&1 &
    echo "$! $data" >"$state/pid"
    for _ in $(seq 1 100); do
      if (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null; then exit 0; fi
      sleep 0.2
    done
    echo "Azurite did not answer on 127.0.0.1:10000; its log: $data/azurite.log" >&2
    exit 1
    ;;
  stop)
    if [ -f "$state/pid" ]; then
      read -r pid data <"$state/pid"
      kill "$pid" 2>/dev/null || true
      for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
      rm -rf "$data" "$state"
    fi
    ;;
  *)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac
