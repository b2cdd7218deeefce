#!/usr/bin/env bash
# Installs, configures and starts the Firebird 3 server that the engine and the panel connect to:
# localhost, port 30052, user sysdba, password masterkey.
set -eu
if ! dpkg -s firebird3.0-server >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq firebird3.0-server
fi
conf=/etc/firebird/3.0/firebird.conf
grep -q '^RemoteServicePort = 30052' "$conf" || echo 'RemoteServicePort = 30052' >> "$conf"
if ! (echo > /dev/tcp/127.0.0.1/30052) 2>/dev/null; then
  # A server that the package started still listens on its old port: start ours instead.
  pkill -x fbguard || true
  pkill -x firebird && sleep 1 || true
  /usr/sbin/fbguard -daemon -forever
  for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/30052) 2>/dev/null && break; sleep 0.2; done
fi
# The package sets a random SYSDBA password; the code fixes it to masterkey.
db=$(mktemp -u /tmp/fbsetup-XXXXXX.fdb)
. /etc/firebird/3.0/SYSDBA.password
for pw in masterkey "$ISC_PASSWORD"; do
  if echo "create database 'localhost/30052:$db' user 'SYSDBA' password '$pw'; alter user sysdba password 'masterkey'; drop database;" \
      | isql-fb -q >/dev/null 2>&1; then
    exit 0
  fi
done
echo "cannot log in to Firebird as SYSDBA" >&2
exit 1
