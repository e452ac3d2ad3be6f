#!/usr/bin/env bash
# Starts a stand-in for the customer's Active Directory domain controller: a throwaway
# Samba AD DC on 127.0.0.1 (realm ADTERM.TEST, host dc1.adterm.test) used by the tests.
# It is not the customer's directory; it only speaks the same LDAP/LDAPS protocol and AD schema.
#
# Usage: samba-dc.sh start | stop
#   start  installs Samba if missing (Debian, as root), provisions the domain once under
#          /tmp/adtermpro-dc, maps dc1.adterm.test to 127.0.0.1 in /etc/hosts, starts samba
#          and waits for LDAP (389) and LDAPS (636). The test process gets the CA file and
#          LDAPREFERRALS=off from tests/ADTermPro.Tests/test.runsettings.
#   stop   stops the samba started by `start` (only the PID in its pid file).
set -euo pipefail

DIR=/tmp/adtermpro-dc
REALM=ADTERM.TEST
DOMAIN=ADTERM
HOST=dc1.adterm.test
BASE_DN="DC=adterm,DC=test"
ADMIN_PASS='Stand-in-Pa55!'
CONF="$DIR/etc/smb.conf"
PIDFILE="$DIR/run/samba.pid"
CACERT="$DIR/private/tls/ca.pem"

die() { echo "samba-dc.sh: $*" >&2; exit 1; }

running_pid() {
  local pid
  pid=$(cat "$PIDFILE" 2>/dev/null) || return 1
  [[ -n "$pid" ]] && kill -0 "$pid" 2>/dev/null && echo "$pid"
}

install_packages() {
  command -v samba >/dev/null && command -v samba-tool >/dev/null \
    && command -v ldapsearch >/dev/null && return 0
  local made_policy=
  if [[ ! -e /usr/sbin/policy-rc.d ]]; then
    printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d
    chmod +x /usr/sbin/policy-rc.d
    made_policy=1
  fi
  local rc=0
  { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y \
      --no-install-recommends samba-ad-dc samba-ad-provision ldap-utils; } \
    > /tmp/adtermpro-dc-apt.log 2>&1 || rc=$?
  [[ -n "$made_policy" ]] && rm -f /usr/sbin/policy-rc.d
  (( rc == 0 )) || die "package install failed, see /tmp/adtermpro-dc-apt.log"
  return 0
}

provision() {
  [[ -f "$DIR/.provisioned" ]] && return 0
  rm -rf "$DIR"   # a half-provisioned leftover
  mkdir -p "$DIR/run" "$DIR/log"
  : > "$DIR/empty.conf"
  samba-tool domain provision --configfile="$DIR/empty.conf" --targetdir="$DIR" \
    --realm=$REALM --domain=$DOMAIN --host-name=dc1 --server-role=dc \
    --dns-backend=NONE --host-ip=127.0.0.1 --adminpass="$ADMIN_PASS" \
    --option="interfaces = lo" --option="bind interfaces only = yes" \
    --option="server services = ldap, kdc" \
    --option="pid directory = $DIR/run" --option="ncalrpc dir = $DIR/run/ncalrpc" \
    --option="winbindd socket directory = $DIR/run/winbindd" \
    --option="ntp signd socket directory = $DIR/run/ntp_signd" \
    --option="log file = $DIR/log/samba.log" > "$DIR/log/provision.log" 2>&1 \
    || die "provisioning failed, see $DIR/log/provision.log"
  # Permissive for anonymous binds: the tests bind anonymously (no SSPI on Linux).
  local db="$DIR/private/sam.ldb"
  samba-tool forest directory_service dsheuristics 0000002 -H "$db" --configfile="$CONF" >/dev/null
  samba-tool dsacl set --configfile="$CONF" -H "$db" \
    --objectdn="$BASE_DN" --sddl='(A;CI;GA;;;AN)' >/dev/null
  samba-tool dsacl set --configfile="$CONF" -H "$db" \
    --objectdn="CN=Schema,CN=Configuration,$BASE_DN" --sddl='(A;CI;RPLCLORC;;;AN)' >/dev/null
  touch "$DIR/.provisioned"
}

map_host() {
  grep -qiE "^127\.0\.0\.1[[:space:]](.*[[:space:]])?${HOST//./\\.}([[:space:]]|\$)" /etc/hosts \
    || echo "127.0.0.1 $HOST" >> /etc/hosts
}

wait_ready() {
  local deadline=$((SECONDS + 60))
  until ldapsearch -x -H "ldap://$HOST" -b "" -s base >/dev/null 2>&1 \
     && LDAPTLS_CACERT="$CACERT" ldapsearch -x -H "ldaps://$HOST" -b "" -s base >/dev/null 2>&1; do
    (( SECONDS < deadline - 55 )) || running_pid >/dev/null \
      || die "samba is not running; see $DIR/log/samba.log"
    (( SECONDS < deadline )) || die "LDAP/LDAPS not answering after 60 s; see $DIR/log/samba.log"
    sleep 0.5
  done
}

case "${1:-}" in
  start)
    [[ $EUID -eq 0 ]] || die "must run as root"
    install_packages
    provision
    map_host
    if ! running_pid >/dev/null; then
      samba -D -s "$CONF" || die "samba failed to start; see $DIR/log/samba.log"
    fi
    wait_ready
    echo "samba-dc: ready on ldap://$HOST:389 and ldaps://$HOST:636 (base $BASE_DN, pid $(running_pid))"
    ;;
  stop)
    if pid=$(running_pid); then
      kill "$pid"
      for _ in $(seq 100); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
      kill -0 "$pid" 2>/dev/null && die "samba (pid $pid) did not exit"
      echo "samba-dc: stopped (pid $pid)"
    else
      echo "samba-dc: not running"
    fi
    ;;
  *) die "usage: $0 start|stop" ;;
esac
