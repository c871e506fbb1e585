#!/bin/bash
# Stops what scripts/start.sh started.
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/.run"
for f in "$RUN/nginx/nginx.pid" "$RUN/fcgi.pid" "$RUN/smtp/pid" "$RUN/db/mysqld.pid"; do
  [ -f "$f" ] && kill "$(cat "$f")" 2>/dev/null
  rm -f "$f"
done
pkill -f "fastcgi-mono-server4.*$ROOT/src" 2>/dev/null || true
exit 0
