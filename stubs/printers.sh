#!/usr/bin/env bash
# Stand-in for the Windows printers: two CUPS queues, Receipt and Label, on the cups-pdf backend.
# Each job printed to them lands as a PDF in the printing user's ~/PDF. Run as root.
set -e
missing=""
for pkg in cups cups-client printer-driver-cups-pdf; do
	dpkg -s "$pkg" >/dev/null 2>&1 || missing="$missing $pkg"
done
if [ -n "$missing" ]; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
if ! lpstat -r >/dev/null 2>&1 || lpstat -r | grep -q "not running"; then
	cupsd
	for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi
for queue in Receipt Label; do
	lpstat -p "$queue" >/dev/null 2>&1 || lpadmin -p "$queue" -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
done
