#!/usr/bin/env bash
# Installs what is missing, starts MariaDB with pcg.sql and a mail server on this machine, then runs the given command.
set -e
cd "$(dirname "$0")"

packages=""
command -v mariadbd >/dev/null || packages="$packages mariadb-server"
/usr/bin/python3 -c "import aiosmtpd" 2>/dev/null || packages="$packages python3-aiosmtpd"
command -v openssl >/dev/null || packages="$packages openssl"
if [ -n "$packages" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $packages
fi

mariadb-admin ping >/dev/null 2>&1 || service mariadb start
mariadb < src/Server/pcg.sql

# The mail server: STARTTLS on a self-signed certificate for localhost, mail delivered into .mail/Maildir.
mkdir -p .mail
if [ ! -f .mail/ca-bundle.pem ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
        -keyout .mail/localhost.key -out .mail/localhost.pem 2>/dev/null
    cat /etc/ssl/certs/ca-certificates.crt .mail/localhost.pem > .mail/ca-bundle.pem
fi
if ! (echo > /dev/tcp/localhost/8025) 2>/dev/null; then
    nohup /usr/bin/python3 -m aiosmtpd -n -l localhost:8025 --tlscert .mail/localhost.pem --tlskey .mail/localhost.key \
        -c aiosmtpd.handlers.Mailbox .mail/Maildir > .mail/aiosmtpd.log 2>&1 &
    for i in $(seq 50); do
        (echo > /dev/tcp/localhost/8025) 2>/dev/null && break
        sleep 0.2
    done
fi

export PCG_SMTP_HOST=localhost PCG_SMTP_PORT=8025 SSL_CERT_FILE="$PWD/.mail/ca-bundle.pem"
exec "$@"
