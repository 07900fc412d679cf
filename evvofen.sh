#!/usr/bin/env bash
# EvvoFen on Debian: ./evvofen.sh test   installs what is missing, builds, runs all tests under Xvfb
#                    ./evvofen.sh start  builds and runs the host with the stand-in servers
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"

setup() {
    local missing=0
    for cmd in mono xvfb-run xauth chromium; do command -v "$cmd" >/dev/null || missing=1; done
    [ -f /usr/lib/libgdiplus.so ] || [ -f /usr/lib/x86_64-linux-gnu/libgdiplus.so.0 ] || missing=1
    [ -f /usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf ] || missing=1
    if [ "$missing" = 1 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel libgdiplus xvfb xauth chromium fonts-liberation >/dev/null
    fi
    # Stand-in for the Windows fonts that the PDF signature text uses (SpecialFolder.Fonts is ~/.fonts under Mono).
    mkdir -p "$HOME/.fonts"
    ln -sf /usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf "$HOME/.fonts/arial.ttf"
    ln -sf /usr/share/fonts/truetype/liberation/LiberationSerif-Regular.ttf "$HOME/.fonts/times.ttf"
}

# PuppeteerSharp looks for its pinned Chromium under the current directory; lay the stand-in there.
lay_chromium() {
    mkdir -p "$1/Chromium/Linux-1069273/chrome-linux"
    cp stubs/chromium/chrome "$1/Chromium/Linux-1069273/chrome-linux/chrome"
}

case "${1:-}" in
test)
    setup
    dotnet build EvvoFen.sln
    lay_chromium tests/bin/Debug/net48
    xvfb-run -a dotnet test EvvoFen.sln --no-build
    ;;
start)
    setup
    dotnet build EvvoFen.Host/EvvoFen.Host.csproj
    out=EvvoFen.Host/bin/Debug/net48
    lay_chromium "$out"
    # The test certificate (subject MST:0101234567) in Mono's CurrentUser\My store, with its key.
    if ! certmgr -list -c My | grep -q "CONG TY TEST EVVOFEN"; then
        certmgr -add -c -p evvofen My tests/data/test-cert.pfx >/dev/null
        certmgr -importKey -c -p evvofen My tests/data/test-cert.pfx >/dev/null
    fi
    port=${EVVOFEN_STUB_PORT:-7892}
    mkdir -p .run
    python3 stubs/stub_server.py "$port" "$root/.run/elk.ndjson" &
    stub=$!
    trap 'kill $stub 2>/dev/null' EXIT
    export EVVOFEN_TIME_API_URL="http://127.0.0.1:$port/api/v1/time/utc"
    export EVVOFEN_ELK_URL="http://127.0.0.1:$port/evvofen-logs/_bulk"
    cd "$out"
    if [ -n "${DISPLAY:-}" ]; then mono EvvoFen.Host.exe; else xvfb-run -a mono EvvoFen.Host.exe; fi
    ;;
*)
    echo "usage: $0 test|start" >&2
    exit 2
    ;;
esac
