#!/usr/bin/env bash
# Prepares this machine to run the AlnoLix suite under Mono against the stand-in servers
# (stubs/server): apt packages, /etc/hosts names, a stand-in CA and certificate trusted by the
# system and by Mono, Mono registry values, libuser32.so, then builds and (re)starts the
# stand-in server. Run as root from any directory; running it again is safe.
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
run="$here/.run"
mkdir -p "$run"
names=(relay.support.example relay.company.example portal.example)

# 1. Debian packages, installed only when missing.
need=()
for p in openssl ca-certificates ca-certificates-mono gcc libx11-dev libxss-dev curl; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || need+=("$p")
done
if ((${#need[@]})); then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${need[@]}"
fi
command -v dotnet >/dev/null || { echo "start.sh: the .NET SDK 10 (dotnet) is needed" >&2; exit 1; }

# 2. Point the code's fixed host names at this machine.
for n in "${names[@]}"; do
  if ! grep -qE "^127\.0\.0\.1[[:space:]]+([^#]*[[:space:]])?${n//./\\.}([[:space:]]|$)" /etc/hosts; then
    [ -z "$(tail -c1 /etc/hosts)" ] || echo >> /etc/hosts
    echo "127.0.0.1 $n" >> /etc/hosts
  fi
done

# 3. A stand-in CA (made once) signs one certificate for the three names; the machine trusts the CA.
ca_key="$run/ca.key" ca="$run/ca.crt" key="$run/server.key" crt="$run/server.crt"
if [ ! -s "$ca_key" ] || [ ! -s "$ca" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout "$ca_key" -out "$ca" \
    -subj "/CN=AlnoLix stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign"
  rm -f "$crt"
fi
if [ ! -s "$crt" ] || [ ! -s "$key" ] || ! openssl verify -CAfile "$ca" "$crt" >/dev/null 2>&1; then
  openssl req -newkey rsa:2048 -nodes -keyout "$key" -out "$run/server.csr" -subj "/CN=portal.example"
  printf '%s\n' "basicConstraints=CA:FALSE" "keyUsage=critical,digitalSignature,keyEncipherment" \
    "extendedKeyUsage=serverAuth" "subjectAltName=$(printf 'DNS:%s,' "${names[@]}" | sed 's/,$//')" > "$run/server.ext"
  openssl x509 -req -in "$run/server.csr" -CA "$ca" -CAkey "$ca_key" -CAcreateserial -days 825 -sha256 \
    -extfile "$run/server.ext" -out "$crt"
fi
chmod 600 "$ca_key" "$key"

trusted=/usr/local/share/ca-certificates/alnolix-stand-in-ca.crt
if ! cmp -s "$ca" "$trusted" || ! openssl verify -CAfile /etc/ssl/certs/ca-certificates.crt "$crt" >/dev/null 2>&1; then
  cp "$ca" "$trusted"
  update-ca-certificates
fi
# update-ca-certificates syncs Mono's store through ca-certificates-mono; check, and sync if it did not.
mono_trusts() {
  local f
  for f in /usr/share/.mono/new-certs/Trust/"$(openssl x509 -hash -noout -in "$ca")".*; do
    [ -f "$f" ] && cmp -s <(openssl x509 -in "$f" -outform DER) <(openssl x509 -in "$ca" -outform DER) && return 0
  done
  return 1
}
mono_trusts || cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
mono_trusts || { echo "start.sh: Mono does not trust the stand-in CA" >&2; exit 1; }

# 4. Mono registry values (Mono keeps key paths lowercased, one values.xml per key).
mid="$(tr -d '[:space:]' 2>/dev/null < /etc/machine-id || true)"
if ! [[ "$mid" =~ ^[0-9a-f]{32}$ ]]; then
  [ -s "$run/machine-id" ] || openssl rand -hex 16 > "$run/machine-id"
  mid="$(tr -d '[:space:]' < "$run/machine-id")"
fi
guid="${mid:0:8}-${mid:8:4}-${mid:12:4}-${mid:16:4}-${mid:20:12}"
reg=/etc/mono/registry/LocalMachine/software/microsoft
put_value() { # directory, name, type, value
  local text
  text="$(printf '<values>\n<value name="%s"\ntype="%s">%s</value>\n</values>' "$2" "$3" "$4")"
  mkdir -p "$1"
  [ "$(cat "$1/values.xml" 2>/dev/null)" = "$text" ] || printf '%s\n' "$text" > "$1/values.xml"
}
put_value "$reg/cryptography" MachineGuid string "$guid"
put_value "$reg/net framework setup/ndp/v4/full" Release int 528040

# 5. The user32 stand-in library, when its source is there.
if [ -f "$here/user32/user32.c" ]; then
  gcc -shared -fPIC -O2 -o /usr/local/lib/libuser32.so "$here/user32/user32.c" -lX11 -lXss
  ldconfig
else
  echo "start.sh: $here/user32/user32.c not found; libuser32.so not built"
fi

# 6. Build the stand-in server and (re)start it in the background.
dotnet build "$here/server/Server.csproj" -c Release -nologo -v q
pid_file="$run/server.pid"
if [ -s "$pid_file" ]; then
  old="$(cat "$pid_file")"
  if kill -0 "$old" 2>/dev/null && grep -q "Server.dll" "/proc/$old/cmdline" 2>/dev/null; then
    kill "$old"
    for _ in $(seq 50); do kill -0 "$old" 2>/dev/null || break; sleep 0.2; done
  fi
  rm -f "$pid_file"
fi
nohup dotnet "$here/server/bin/Release/net10.0/Server.dll" --cert "$crt" --key "$key" > "$run/server.log" 2>&1 &
pid=$!
echo "$pid" > "$pid_file"
for _ in $(seq 60); do
  if curl -fsS -o /dev/null https://portal.example/dashboard 2>/dev/null; then
    echo "start.sh: stand-in server running (pid $pid, log $run/server.log)"
    exit 0
  fi
  kill -0 "$pid" 2>/dev/null || break
  sleep 1
done
echo "start.sh: the stand-in server did not answer on https://portal.example/dashboard" >&2
cat "$run/server.log" >&2
exit 1
