#!/usr/bin/env bash
# Starts the search panel: Debian's fastcgi-mono-server4 serving web/ behind nginx on
# 127.0.0.1:6515 (installed when missing). "panel.sh stop" stops both.
set -eu
cd "$(dirname "$0")"
if [ "${1:-}" = stop ]; then
  nginx -p "$PWD/" -c nginx.conf -s stop 2>/dev/null || true
  pkill -f fastcgi-mono-server4.exe || true
  exit 0
fi
need=""
for p in mono-fastcgi-server4 nginx-light; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need
fi
MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$PWD/web" /socket=tcp:127.0.0.1:9000 \
  > /tmp/searchpanel-fastcgi.log 2>&1 &
nginx -p "$PWD/" -c nginx.conf
