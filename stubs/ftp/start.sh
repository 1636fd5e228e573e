#!/bin/bash
# Starts the central FTP server stand-in: Debian's vsftpd on 127.0.0.1:${ELROLOR_FTP_PORT:-2121},
# user elrolor / elrolor, uploads land in /home/elrolor/import.
set -e
PORT=${ELROLOR_FTP_PORT:-2121}
id elrolor >/dev/null 2>&1 || useradd -m -s /bin/sh elrolor
echo "elrolor:elrolor" | chpasswd
mkdir -p /home/elrolor/import /var/run/vsftpd/empty
chown elrolor /home/elrolor/import
cat > /tmp/elrolor-vsftpd.conf <<CONF
listen=YES
listen_address=127.0.0.1
listen_port=$PORT
anonymous_enable=NO
local_enable=YES
write_enable=YES
chroot_local_user=YES
allow_writeable_chroot=YES
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=40000
pasv_max_port=40100
seccomp_sandbox=NO
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
background=YES
CONF
pkill -f elrolor-vsftpd.conf || true
vsftpd /tmp/elrolor-vsftpd.conf
