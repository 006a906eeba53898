#!/usr/bin/env bash
# Prepares this machine for QuataTec under Mono (run as root; safe to run again): Mono, libgdiplus,
# Xvfb, and CUPS with the queue "Etichette" on the cups-pdf backend, the stand-in for the label
# printer (under Mono, PrinterSettings and PrintDocument use CUPS queues); and the stand-in for the
# Windows spooler calls, stubs/winspool.c, where Mono's DllImport("winspool.drv") finds it; and
# the Explorer stand-in, stubs/explorer.exe, on the PATH.
set -e
cd "$(dirname "$0")/.."
need=""
for p in mono-devel libgdiplus xvfb xauth cups printer-driver-cups-pdf libcups2-dev gcc openssl ca-certificates-mono; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi
running() { lpstat -r 2>/dev/null | grep -qx 'scheduler is running'; }
if ! running; then
  /usr/sbin/cupsd
  for i in $(seq 1 100); do running && break; sleep 0.2; done
fi
lpstat -p Etichette >/dev/null 2>&1 || lpadmin -p Etichette -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
gcc -shared -fPIC -o /usr/local/lib/libwinspool.drv.so stubs/winspool.c -lcups && ldconfig
install -m 755 stubs/explorer.exe /usr/local/bin/explorer.exe
