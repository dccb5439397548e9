#!/usr/bin/env bash
# Builds and tests everything; the EWS stand-in speaks HTTPS with the certificate of localhost-cert.sh.
set -euo pipefail
cd "$(dirname "$0")"
. ./localhost-cert.sh
dotnet test Plugins.slnx
