#!/usr/bin/env bash
# Starts a throwaway OpenSSH server on 127.0.0.1:22 for the uploads, with a host key, a client key and an
# authorized_keys file of its own under ${SSHD_DIR:-/tmp/kinect-sshd}; the machine's ssh setup is left alone.
# Prints the path of the client key to put into ServerPassKeyPath.
set -e
dir=${SSHD_DIR:-/tmp/kinect-sshd}
mkdir -p "$dir" /run/sshd
chmod 700 "$dir"
[ -f "$dir/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/host_key"
[ -f "$dir/client_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/client_key"
cp "$dir/client_key.pub" "$dir/authorized_keys"
if ! { [ -f "$dir/sshd.pid" ] && kill -0 "$(cat "$dir/sshd.pid")" 2>/dev/null; }; then
  /usr/sbin/sshd -f /dev/null -o ListenAddress=127.0.0.1 -o Port=22 -o HostKey="$dir/host_key" \
    -o AuthorizedKeysFile="$dir/authorized_keys" -o PidFile="$dir/sshd.pid" -o StrictModes=no \
    -o PasswordAuthentication=no -o PermitRootLogin=prohibit-password
fi
echo "$dir/client_key"
