#!/usr/bin/env bash
# Starts CUPS and adds the cups-pdf printer "PDF" as the default (printouts land in ~/PDF).
set -eu
lpstat -r 2>/dev/null | grep -q "is running" || cupsd
for i in $(seq 20); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.5; done
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
lpoptions -d PDF >/dev/null
mkdir -p ~/PDF
