#!/bin/sh
# Local mail servers for runs and tests: postfix (SMTP with STARTTLS, and without TLS on port 2525)
# and dovecot (POP3 over SSL) on 127.0.0.1, delivering to local mailboxes, with one self-signed
# certificate for localhost that Mono trusts. Users: gateway (the gateway's mailbox,
# gateway@localhost) and sender; passwords = names.
set -e
if ! dpkg -s postfix dovecot-pop3d openssl ca-certificates-mono >/dev/null 2>&1; then
  echo "postfix postfix/main_mailer_type select Local only" | debconf-set-selections
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postfix dovecot-pop3d openssl ca-certificates ca-certificates-mono >/dev/null
fi
crt=/usr/local/share/ca-certificates/gateway-mail-localhost.crt
key=/etc/ssl/private/gateway-mail-localhost.key
if [ ! -f "$key" ] || [ ! -f "$crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout "$key" -out "$crt" 2>/dev/null
  update-ca-certificates >/dev/null
fi
postconf -e inet_interfaces=127.0.0.1 "smtpd_tls_cert_file=$crt" "smtpd_tls_key_file=$key" smtpd_tls_security_level=may
postconf -Me "2525/inet=2525 inet n - n - - smtpd -o smtpd_tls_security_level=none"
cat > /etc/dovecot/local.conf <<CONF
listen = 127.0.0.1
ssl = yes
ssl_cert = <$crt
ssl_key = <$key
auth_username_format = %Ln
CONF
for user in gateway sender; do
  id "$user" >/dev/null 2>&1 || useradd -m "$user"
  echo "$user:$user" | chpasswd
done
service postfix restart >/dev/null
service dovecot restart >/dev/null 2>&1 </dev/null
