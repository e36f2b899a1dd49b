#!/usr/bin/env bash
# Builds the app, then runs the core tests against an OpenSSH server of their own on 127.0.0.1.
set -euo pipefail
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
root=$(dirname "$here")

# What the tests need from the system: an sshd to talk to, sudo for the run-as-root path.
if [ ! -x /usr/sbin/sshd ] || ! command -v sudo >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server sudo >/dev/null
fi

user=termittest
user2=termitnosudo
password='Termit-Test-1'
for u in "$user" "$user2"; do
  id "$u" >/dev/null 2>&1 || useradd -m -s /bin/bash "$u"
  echo "$u:$password" | chpasswd
done
# sudo's default ticket, one per terminal: the "sudo -i" typed into the shell asks for the password again.
echo "$user ALL=(ALL) ALL" > /etc/sudoers.d/termittest
chmod 440 /etc/sudoers.d/termittest

work=$(mktemp -d)
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
ssh-keygen -q -t ed25519 -N '' -f "$work/host_key"
cat > "$work/sshd_config" <<CONF
Port $port
ListenAddress 127.0.0.1
HostKey $work/host_key
PidFile $work/sshd.pid
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication yes
AuthorizedKeysFile .ssh/authorized_keys
PermitRootLogin no
Subsystem sftp internal-sftp
MaxStartups 100
MaxSessions 100
CONF
mkdir -p /run/sshd
/usr/sbin/sshd -f "$work/sshd_config" -E "$work/sshd.log"
stop() {
  [ -f "$work/sshd.pid" ] && kill "$(cat "$work/sshd.pid")" 2>/dev/null || true
  rm -rf "$work"
}
trap stop EXIT
for _ in $(seq 50); do [ -f "$work/sshd.pid" ] && break; sleep 0.1; done

export TERMIT_SSH_HOST=127.0.0.1 TERMIT_SSH_PORT=$port
export TERMIT_SSH_USER=$user TERMIT_SSH_USER_NOSUDO=$user2 TERMIT_SSH_PASSWORD=$password

# The app itself (WPF builds here, it does not run); its build installs the terminal's npm packages.
dotnet build "$root/src/TermitMc.csproj" -nologo -v q -clp:ErrorsOnly
set +e
dotnet test "$here/TermitMc.Tests/TermitMc.Tests.csproj" -nologo | tee "$work/test.log"
status=${PIPESTATUS[0]}
set -e
# The plain closing line: "N passed, N failed".
summary=$(grep -E 'Failed: +[0-9]+, Passed: +[0-9]+' "$work/test.log" | tail -n 1)
passed=$(sed -E 's/.*Passed: +([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: +([0-9]+).*/\1/' <<<"$summary")
echo "${passed:-0} passed, ${failed:-0} failed"
exit "$status"
