#!/usr/bin/env bash
# Starts the stand-ins for what the service talks to and cannot be had here, each in the
# background and only if it is not running yet: the vendor portal (portal.py, as the service's
# HTTP proxy), the printer's SNMP agent (snmpd with snmpd.conf) and its CPCA port
# (cpca_responder.py). Then writes the proxy settings into Mono's registry
# (HKLM\Software\valraTor) so the service reaches the portal stand-in. The account is the
# installer's part.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
run=${VALRATOR_STUBS:-/tmp/valraTor-stubs}
mkdir -p "$run"
export PORTAL_RECORDS=${PORTAL_RECORDS:-$run/records.jsonl}

alive() { [ -f "$run/$1.pid" ] && kill -0 "$(cat "$run/$1.pid")" 2>/dev/null; }

# Each certificate gets a subject of its own: cert-sync drops an earlier trusted certificate of
# the same subject without adding the new one.
if [ ! -f "$run/portal.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=portal.vendor.example/O=valraTor stand-in $(date +%s)" \
    -addext subjectAltName=DNS:portal.vendor.example -keyout "$run/portal.key" -out "$run/portal.pem" 2>/dev/null
  cert-sync --user "$run/portal.pem" >/dev/null
fi
if ! alive portal; then
  python3 "$here/portal.py" "$run/portal.pem" "$run/portal.key" >"$run/portal.log" 2>&1 &
  echo $! >"$run/portal.pid"
fi
if ! alive snmpd; then
  snmpd -C -c "$here/snmpd.conf" -p "$run/snmpd.pid" -Lf "$run/snmpd.log"
fi
if ! alive cpca; then
  python3 "$here/cpca_responder.py" >"$run/cpca.log" 2>&1 &
  echo $! >"$run/cpca.pid"
fi

port=$(python3 -c 'import json, sys; print(json.load(open(sys.argv[1]))["port"])' "$here/portal.json")
csharp -e "var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(\"Software\\\\valraTor\");
key.SetValue(\"proxyType\", \"2\"); key.SetValue(\"proxyAddress\", \"127.0.0.1\"); key.SetValue(\"proxyPort\", \"$port\");
key.SetValue(\"proxyUsername\", \"standin\"); key.SetValue(\"proxyPassword\", \"standin\"); key.Close();"
for _ in $(seq 50); do
  python3 -c 'import socket, sys; socket.create_connection(("127.0.0.1", int(sys.argv[1])), 1)' "$port" 2>/dev/null && exit 0
  sleep 0.1
done
echo "portal stand-in did not start: see $run/portal.log" >&2
exit 1
