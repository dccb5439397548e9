# Source it (". ./localhost-cert.sh"): makes a self-signed certificate for localhost under .certs/
# once, and exports SSL_CERT_DIR (so that .NET programs started from this shell trust it) and the
# Kestrel settings through which the stand-in servers serve HTTPS with it.
certs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/.certs"
if [ ! -f "$certs/localhost.pem" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout "$certs/localhost.key" -out "$certs/localhost.pem" 2>/dev/null
  openssl rehash "$certs"
fi
export SSL_CERT_DIR="$certs:/etc/ssl/certs"
export Kestrel__Certificates__Default__Path="$certs/localhost.pem" Kestrel__Certificates__Default__KeyPath="$certs/localhost.key"
