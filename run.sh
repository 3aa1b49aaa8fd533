#!/usr/bin/env bash
# bash run.sh test   installs what is missing, builds, starts the stand-in server and runs all tests
# bash run.sh start  installs what is missing, builds, starts the stand-in server and the program
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)

setup() {
  local need=()
  command -v mono >/dev/null || need+=(mono-complete)
  command -v xvfb-run >/dev/null || need+=(xvfb xauth)
  command -v gcc >/dev/null || need+=(gcc)
  command -v curl >/dev/null || need+=(curl)
  command -v openssl >/dev/null || need+=(openssl)
  if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
  fi
  # CentralClient.Host is a constant: point it at this machine, where the stand-in listens.
  grep -q "central-server.example" /etc/hosts || echo "127.0.0.1 central-server.example" >> /etc/hosts
  dotnet build -v q -nologo VaLink.slnx >/dev/null || dotnet build -v q -nologo VaLink.slnx
}

stub_pid="" trusted=""
start_stub() {
  local data="$root/stubs/data" arg prev=""
  for arg in "$@"; do [ "$prev" = --data ] && data=$arg; prev=$arg; done
  dotnet stubs/Server/bin/Debug/net10.0/StubServer.dll --data "$root/stubs/data" "$@" > "${TMPDIR:-/tmp}/valink-stub.log" 2>&1 &
  stub_pid=$!
  trap 'kill $stub_pid 2>/dev/null || true; rm -f "$trusted"' EXIT
  for _ in $(seq 1 100); do
    if curl -s -o /dev/null http://127.0.0.1:9480/payments.html; then trust "$data/central.crt"; return 0; fi
    sleep 0.2
  done
  echo "stand-in server did not start:"; cat "${TMPDIR:-/tmp}/valink-stub.log"; exit 1
}

# While the stand-in runs, the system trusts its central certificate as it would a real server's:
# Mono's TLS looks up trusted roots in its machine store, by the file name <subject hash>.0.
trust() {
  local store=/usr/share/.mono/new-certs/Trust
  mkdir -p "$store"
  trusted="$store/$(openssl x509 -inform der -in "$1" -subject_hash -noout).0"
  openssl x509 -inform der -in "$1" -out "$trusted"
}

case "${1:-}" in
  test)
    setup
    start_stub --data "$(mktemp -d)" --captcha on --channels creem,alipay,wechat,usdt --uc-user demo@uc:demo123,buyer@uc:buyer123
    # Settings, secrets and Mono's registry go to a temporary HOME, never the user's.
    export DOTNET_CLI_HOME="$HOME" NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
    HOME=$(mktemp -d) MONO_IOMAP=all xvfb-run -a dotnet test VaLink.slnx --no-build -nologo
    ;;
  start)
    setup
    start_stub "${@:2}"
    export PATH="$root/stubs/browser:$PATH" MONO_IOMAP=all
    if [ -n "${DISPLAY:-}" ]; then mono src/bin/Debug/net48/VaLink.exe
    else xvfb-run -a -s "-screen 0 1280x800x24" mono src/bin/Debug/net48/VaLink.exe; fi
    ;;
  *) echo "usage: bash run.sh test|start [stand-in settings]"; exit 2 ;;
esac
