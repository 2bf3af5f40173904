#!/bin/bash
# Stand-in for the Windows printer: starts CUPS (no systemd here) and creates the CUPS queue "PDF" on
# cups-pdf, which writes every job as a PDF into one folder (printed at the end). A backend wrapper
# makes each job stay ~1.5 s in the queue, like a real printer, so a queue watcher can see it.
# Idempotent; run as root.
set -e
Q=${1:-PDF}
OUT=/var/spool/cups-pdf/out

if ! lpstat -r 2>/dev/null | grep -q "is running"; then
  mkdir -p /run/cups
  /usr/sbin/cupsd
  for i in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
  lpstat -r | grep -q "is running" || { echo "cupsd did not start" >&2; exit 1; }
fi

# Every PDF in $OUT, named "<title>-job_<id>.pdf" (title = lp -t, extension cut).
mkdir -p "$OUT"; chmod 1777 "$OUT"
C=/etc/cups/cups-pdf.conf
set_conf() { sed -i "/^#\?$1 /d" "$C"; echo "$1 $2" >> "$C"; }
set_conf Out "$OUT"
set_conf AnonDirName "$OUT"
set_conf Label 2
set_conf TitlePref 1

B=/usr/lib/cups/backend/slowpdf
if [ ! -x "$B" ]; then
  cat > "$B" <<'EOF'
#!/bin/sh
# cups-pdf that takes ~1.5 s per job, like a real printer (set up by stubs/setup-printer.sh)
[ $# -eq 0 ] && exit 0
sleep 1.5
DEVICE_URI=cups-pdf:/ exec /usr/lib/cups/backend/cups-pdf "$@"
EOF
  chmod 0700 "$B"
fi

# Debian's cups-pdf can make its own queue "PDF" on cups-pdf:/ at cupsd's first start; it is
# pointed at the slow backend as well.
if ! lpstat -v "$Q" 2>/dev/null | grep -q "slowpdf:/"; then
  PPD=$(lpinfo -m | grep -i 'cups-pdf/' | sort | head -1 | cut -d' ' -f1)
  [ -n "$PPD" ] || { echo "no cups-pdf PPD (apt-get install printer-driver-cups-pdf)" >&2; exit 1; }
  lpadmin -p "$Q" -v slowpdf:/ -m "$PPD"
fi
cupsenable "$Q"
cupsaccept "$Q"
lpadmin -d "$Q"
echo "$OUT"
