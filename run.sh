#!/usr/bin/env bash
# Usage: bash run.sh test | start | gencid  (see README.md)
# test and start make the missing certificates, map the EZD RP stand-in's host names to this machine
# in /etc/hosts (as root) and start the stand-in in the background for as long as they run.
set -euo pipefail
cd "$(dirname "$0")"

stub_host=ezdrp.test # ApiUrl in src/service.json is $stub_host:$stub_port
stub_port=8443
stub_dir=stubs/ezdrp
names=(sso-idp.$stub_host integrator-api.$stub_host filerepo-api.$stub_host)

# certificate <folder> <common name> [subjectAltName]: a self-signed server.pfx without a password
certificate() {
  [[ -f $1/server.pfx ]] && return
  mkdir -p "$1"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$2" ${3:+-addext "subjectAltName=$3"} \
    -keyout "$1/server.key" -out "$1/server.crt" 2>/dev/null
  openssl pkcs12 -export -in "$1/server.crt" -inkey "$1/server.key" -out "$1/server.pfx" -passout pass:
}

build() {
  certificate src/openssl/certs localhost
  dotnet build "$@"
}

start_stub() {
  local san
  san=$(printf 'DNS:%s,' "${names[@]}")
  certificate $stub_dir/certs "$stub_host" "${san%,}"
  for name in "${names[@]}"; do
    grep -q "^127.0.0.1 $name\$" /etc/hosts || echo "127.0.0.1 $name" >>/etc/hosts
  done
  dotnet build $stub_dir
  export EZDRP_STUB_STORAGE=$PWD/$stub_dir/storage
  dotnet $stub_dir/bin/Debug/net10.0/EzdrpStub.dll "$EZDRP_STUB_STORAGE" $stub_port $stub_dir/certs/server.pfx &
  stub_pid=$!
  trap 'kill $stub_pid 2>/dev/null || true' EXIT
  for _ in $(seq 100); do
    (exec 3<>/dev/tcp/127.0.0.1/$stub_port) 2>/dev/null && break
    sleep 0.2
  done
  # Trusted by the processes started from here on only: a restore needs the machine's own trust.
  export SSL_CERT_FILE=$PWD/$stub_dir/certs/server.crt
}

case "${1:-}" in
  test)
    build tests
    start_stub
    dotnet test tests --no-build
    ;;
  start)
    build src
    start_stub
    dotnet src/bin/Debug/net10.0/Service.dll
    ;;
  gencid)
    build src
    dotnet src/bin/Debug/net10.0/Service.dll gencid
    echo "cid.txt: $(cat src/bin/Debug/net10.0/cid.txt)"
    ;;
  *)
    echo "Usage: bash run.sh test | start | gencid" >&2
    exit 2
    ;;
esac
