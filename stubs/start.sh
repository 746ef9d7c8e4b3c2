#!/usr/bin/env bash
# Starts the stand-ins the services and their tests need on this machine. Safe to run again:
# whatever is already installed or running is left as it is.
#   - Debian packages: libgdiplus (System.Drawing), socat, CUPS and its headers
#   - the Windows spooler stand-in (stubs/winspool) as /usr/local/lib/libwinspool.drv.so
#   - cupsd with a queue for each WindowsPrinterName in the POS service's appsettings.json
#   - the network printer stand-in: socat on 127.0.0.1:9100 appending to stubs/run/9100.prn
#   - the serial line (socat pty pair stubs/run/ttyFiscal <-> stubs/run/ttyDevice) and the
#     fiscal device stand-in (stubs/FiscalDevice) on its device end, logging to
#     stubs/run/fiscal-device.log
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$stubs")
run="$stubs/run"
mkdir -p "$run"

packages=(libgdiplus socat cups-daemon cups-client libcups2-dev gcc)
missing=()
for p in "${packages[@]}"; do
    dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "ok installed" || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

# Windows spooler stand-in, built with this checkout's run folder
gcc -shared -fPIC -O2 -DRUN_DIR="\"$run\"" -o "$run/libwinspool.drv.so" "$stubs/winspool/winspool.c" -lcups
install -m 755 "$run/libwinspool.drv.so" /usr/local/lib/libwinspool.drv.so
ldconfig

# CUPS and the Windows printer queues
lpstat -r 2>/dev/null | grep -q "is running" || cupsd
for i in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
grep -o '"WindowsPrinterName": *"[^"]*"' "$root/src/PosPrinterService/appsettings.json" |
    sed 's/.*: *"\(.*\)"/\1/' | while read -r queue; do
        lpstat -p "$queue" >/dev/null 2>&1 || lpadmin -p "$queue" -E -v file:///dev/null
        cupsenable "$queue"
    done

# Network printer stand-in: every connection's bytes are appended to the file
if ! pgrep -f "TCP-LISTEN:9100" >/dev/null; then
    setsid socat -u TCP-LISTEN:9100,bind=127.0.0.1,reuseaddr,fork OPEN:"$run/9100.prn",creat,append \
        </dev/null >/dev/null 2>&1 &
fi

# Serial line between the fiscal service (ttyFiscal) and the device stand-in (ttyDevice)
if ! pgrep -f "link=$run/ttyFiscal" >/dev/null; then
    setsid socat pty,raw,echo=0,link="$run/ttyFiscal" pty,raw,echo=0,link="$run/ttyDevice" \
        </dev/null >/dev/null 2>&1 &
    for i in $(seq 50); do [ -e "$run/ttyDevice" ] && break; sleep 0.1; done
fi
if ! pgrep -f "$run/device/FiscalDevice.dll" >/dev/null; then
    dotnet build "$stubs/FiscalDevice/FiscalDevice.csproj" -o "$run/device" -v q -nologo
    setsid dotnet "$run/device/FiscalDevice.dll" "$run/ttyDevice" </dev/null >>"$run/fiscal-device.log" 2>&1 &
fi
echo "Stand-ins running; their files are in $run"
