#!/usr/bin/env bash
# Environment script for the stand-ins of Windows and Microsoft's servers; both README commands
# run through it: bash stubs/env.sh COMMAND [ARGS...]
# It builds the stand-ins into stubs/.build (ignored by git), makes a temp copy of the registry
# data, a CA and host certificate trusted for this run only, the served files, starts the
# download proxy and, when DISPLAY is unset, Xvfb; exports MONO_REGISTRY_PATH, XDG_CONFIG_HOME,
# http_proxy, LD_LIBRARY_PATH, PATH and TMPDIR (and ELNONIA_SUNUCU, the served folder, and
# EXPLORER_KAYDI, where the explorer.exe stand-in writes); runs the command; stops what it
# started and removes the temp folder.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
insa=$stubs/.build
mkdir -p "$insa"

# --- build (only what is missing or older than its source)
if [ ! -f "$insa/libwintrust.so" ] || [ "$stubs/wintrust.c" -nt "$insa/libwintrust.so" ]; then
  gcc -shared -fPIC -O2 -o "$insa/libwintrust.so" "$stubs/wintrust.c"
fi
if [ ! -f "$insa/MicrosoftKurulum.exe" ] || [ "$stubs/MicrosoftKurulum.cs" -nt "$insa/MicrosoftKurulum.exe" ]; then
  head -c 150000 /dev/urandom > "$insa/dolgu.bin"
  mcs -nologo -out:"$insa/MicrosoftKurulum.exe" -resource:"$insa/dolgu.bin",dolgu "$stubs/MicrosoftKurulum.cs"
  ( cd "$insa" && rm -f imza.pvk imza.cer imza.spc &&
    makecert -n "CN=Microsoft Code Signing Stand-in, O=Microsoft Corporation, L=Redmond, S=Washington, C=US" -sv imza.pvk imza.cer &&
    cert2spc imza.cer imza.spc && signcode -spc imza.spc -v imza.pvk MicrosoftKurulum.exe && rm -f MicrosoftKurulum.exe.bak ) > /dev/null
fi

gecici=$(mktemp -d "${TMPDIR:-/tmp}/elnonia.XXXXXX")
proxy_pid=; xvfb_pid=
temizle() {
  [ -z "$proxy_pid" ] || kill "$proxy_pid" 2>/dev/null || true
  [ -z "$xvfb_pid" ] || kill "$xvfb_pid" 2>/dev/null || true
  rm -rf "$gecici"
}
trap temizle EXIT

# --- registry data
cp -r "$stubs/registry" "$gecici/registry"
export MONO_REGISTRY_PATH=$gecici/registry

# --- CA and host certificate for go.microsoft.com and aka.ms, trusted by this process tree only
tls=$gecici/tls
mkdir -p "$tls"
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=ElnoNia Test CA" \
  -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
  -keyout "$tls/ca.key" -out "$tls/ca.pem" 2> /dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=go.microsoft.com" -keyout "$tls/host.key" -out "$tls/host.csr" 2> /dev/null
printf 'subjectAltName=DNS:go.microsoft.com,DNS:aka.ms\nextendedKeyUsage=serverAuth\n' > "$tls/host.ext"
openssl x509 -req -days 2 -in "$tls/host.csr" -CA "$tls/ca.pem" -CAkey "$tls/ca.key" -CAcreateserial \
  -extfile "$tls/host.ext" -out "$tls/host.pem" 2> /dev/null
export XDG_CONFIG_HOME=$gecici/config
cert-sync --quiet --user "$tls/ca.pem" > /dev/null

# --- served files and the proxy
export ELNONIA_SUNUCU=$gecici/sunucu
mkdir -p "$ELNONIA_SUNUCU"
for ad in SQL2017-SSEI-Expr.exe SQL2019-SSEI-Expr.exe SQL2022-SSEI-Expr.exe SQL2025-SSEI-Expr.exe vs_SSMS.exe; do
  cp "$insa/MicrosoftKurulum.exe" "$ELNONIA_SUNUCU/$ad"
done
python3 "$stubs/proxy.py" "$ELNONIA_SUNUCU" "$tls/host.pem" "$tls/host.key" "$gecici/port" 2> "$gecici/proxy.log" &
proxy_pid=$!
for _ in $(seq 100); do [ -s "$gecici/port" ] && break; sleep 0.1; done
[ -s "$gecici/port" ] || { echo "env.sh: proxy did not start" >&2; cat "$gecici/proxy.log" >&2; exit 1; }
export http_proxy=http://127.0.0.1:$(cat "$gecici/port")

# --- display
if [ -z "${DISPLAY:-}" ]; then
  n=90
  while [ -e "/tmp/.X11-unix/X$n" ] || [ -e "/tmp/.X$n-lock" ]; do n=$((n + 1)); done
  Xvfb ":$n" -screen 0 1280x1024x24 -nolisten tcp > /dev/null 2>&1 &
  xvfb_pid=$!
  for _ in $(seq 100); do [ -e "/tmp/.X11-unix/X$n" ] && break; sleep 0.1; done
  export DISPLAY=:$n
fi

export PATH=$stubs/bin:$PATH
export LD_LIBRARY_PATH=$insa${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export EXPLORER_KAYDI=$gecici/explorer.txt
mkdir -p "$gecici/tmp"
export TMPDIR=$gecici/tmp

"$@"
