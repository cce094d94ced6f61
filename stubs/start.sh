#!/bin/bash
# Starts the stand-ins for the outside servers the programs call, on this machine:
#   smtp_stub.py  stands in for the SMTP server (AWS_SES:Host/Port/Username/Password, used by EmailSender)
#   sms_stub.py   stands in for the SMS gateway (SmsInfo:Dns/Username/Password, used by SmsSender), over HTTPS
# Installs what is missing (Debian's python3-aiosmtpd, openssl, ca-certificates), makes a self-signed
# certificate for 127.0.0.1/localhost once under stubs/.run/, has this machine trust it (so .NET's HttpClient
# and MailKit accept it, with no change to the code), starts both in the background unless already running,
# and writes stubs/.run/settings.env, the settings that point the programs at them (as environment variables).
# Usage: stubs/start.sh [stop]. Ports, logins, points and folders can be changed through the ZV_* variables below.
set -e
here=$(cd "$(dirname "$0")" && pwd)
run=${ZV_STUBS_RUN:-$here/.run}
export ZV_SMTP_HOST=127.0.0.1 ZV_SMTP_PORT=${ZV_SMTP_PORT:-2525} ZV_SMTP_USER=${ZV_SMTP_USER:-zendevio-smtp} ZV_SMTP_PASSWORD=${ZV_SMTP_PASSWORD:-smtp-stand-in}
export ZV_SMS_HOST=127.0.0.1 ZV_SMS_PORT=${ZV_SMS_PORT:-8443} ZV_SMS_USER=${ZV_SMS_USER:-zendevio-sms} ZV_SMS_PASSWORD=${ZV_SMS_PASSWORD:-sms-stand-in}
export ZV_SMS_POINTS=${ZV_SMS_POINTS:-1000} ZV_SMTP_OUT=${ZV_SMTP_OUT:-$run/mail} ZV_SMS_OUT=${ZV_SMS_OUT:-$run/sms}
export ZV_STUB_CERT=$run/cert.pem ZV_STUB_KEY=$run/key.pem

alive() { [ -f "$run/$1.pid" ] && grep -qs "$1.py" "/proc/$(cat "$run/$1.pid")/cmdline"; }

if [ "$1" = stop ]; then
    for s in smtp_stub sms_stub; do
        if alive $s; then kill "$(cat "$run/$s.pid")"; fi
        rm -f "$run/$s.pid"
    done
    exit 0
fi

need=()
/usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null || need+=(python3-aiosmtpd)
command -v openssl >/dev/null || need+=(openssl)
command -v update-ca-certificates >/dev/null || need+=(ca-certificates)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

mkdir -p "$run" "$ZV_SMTP_OUT" "$ZV_SMS_OUT"
if [ ! -s "$ZV_STUB_CERT" ] || [ ! -s "$ZV_STUB_KEY" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ZendeVio stand-in" \
        -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
        -addext "extendedKeyUsage=serverAuth" -keyout "$ZV_STUB_KEY" -out "$ZV_STUB_CERT" 2>/dev/null
fi
# Trust: .NET on Linux builds chains from OpenSSL's store (/etc/ssl/certs), which update-ca-certificates fills.
# One file per checkout, so stand-ins of another checkout stay trusted too.
ca=/usr/local/share/ca-certificates/zendevio-stub-$(echo -n "$run" | md5sum | cut -c1-8).crt
if ! cmp -s "$ZV_STUB_CERT" "$ca"; then
    cp "$ZV_STUB_CERT" "$ca" && update-ca-certificates >/dev/null 2>&1 \
        || echo "warning: could not trust $ZV_STUB_CERT (needs root); HTTPS to the SMS stand-in will fail" >&2
fi

start() {  # name port
    alive $1 && return 0
    cd "$run"
    setsid /usr/bin/python3 "$here/$1.py" >"$run/$1.log" 2>&1 </dev/null &
    echo $! >"$run/$1.pid"
    cd - >/dev/null
    for _ in $(seq 50); do
        (exec 3<>/dev/tcp/127.0.0.1/$2) 2>/dev/null && return 0
        alive $1 || break
        sleep 0.2
    done
    echo "$1 did not start:" >&2; cat "$run/$1.log" >&2; exit 1
}
start smtp_stub "$ZV_SMTP_PORT"
start sms_stub "$ZV_SMS_PORT"

cat >"$run/settings.env" <<EOF
AWS_SES__Host=127.0.0.1
AWS_SES__Port=$ZV_SMTP_PORT
AWS_SES__Username=$ZV_SMTP_USER
AWS_SES__Password=$ZV_SMTP_PASSWORD
SmsInfo__Dns=127.0.0.1:$ZV_SMS_PORT
SmsInfo__Username=$ZV_SMS_USER
SmsInfo__Password=$ZV_SMS_PASSWORD
EOF
echo "SMTP stand-in  127.0.0.1:$ZV_SMTP_PORT, mails (.eml) land in $ZV_SMTP_OUT"
echo "SMS stand-in   https://127.0.0.1:$ZV_SMS_PORT, messages (.json) land in $ZV_SMS_OUT"
echo "settings for the programs: $run/settings.env"
