#!/bin/bash
# Stand-in for Active Directory: a Samba AD DC from Debian's packages on loopback, in place
# of the Windows domain controllers the connector talks to over LDAP/GC.
# Installs (if needed), provisions (if needed) and starts it, with anonymous
# (null-credential simple bind) read access to the domain, configuration and schema partitions.
#
#   realm TALDANO.TEST, NetBIOS domain TALDANO, DC dc1.taldano.test (127.0.0.1)
#   dc2.taldano.test is mapped to 127.0.0.2, where nothing listens (an offline second DC)
#   everything lives under $BASE (default /tmp/taldano-dc); the only files touched
#   outside it are /etc/hosts (three idempotent lines) and the installed packages.
#   Seed the test data afterwards with seed-data.sh; stop with stop-dc.sh.
#
# Idempotent: a second run on an already provisioned dir only (re)starts the server
# (or does nothing if it already answers on 389).
# Stop with: stop-dc.sh  (kills the master PID from $BASE/run/samba.pid)
set -euo pipefail

BASE=${SAMBA_BASE:-/tmp/taldano-dc}
REALM=TALDANO.TEST
DOMAIN=TALDANO
HOST=dc1
DNSDOMAIN=taldano.test
FQDN=$HOST.$DNSDOMAIN
BASEDN=DC=taldano,DC=test
ADMINPASS=${SAMBA_ADMINPASS:-'Taldano-Adm1n!'}
CONF=$BASE/etc/smb.conf
SAM=$BASE/private/sam.ldb
PIDFILE=$BASE/run/samba.pid
LOG=$BASE/log/samba.log
# Services: no DNS (hosts file instead), no NetBIOS/WINS/NTP signing, and no SMB file
# server / winbindd (not needed for LDAP, fewer ports and processes; winbindd also
# kills the whole samba if it dislikes a trustedDomain object).
SERVICES=${SAMBA_SERVICES:-"-dns -nbt -wrepl -ntp_signd -dnsupdate -s3fs -winbindd"}

T0=$(date +%s.%N)
stage_start() { S_NAME=$1; S_T=$(date +%s.%N); echo "== [$S_NAME] start"; }
elapsed()     { awk -v a="$1" -v b="$(date +%s.%N)" 'BEGIN{printf "%.1f", b-a}'; }
stage_end()   { echo "== [$S_NAME] done in $(elapsed "$S_T")s"; }

ldap_up() {  # anonymous rootDSE read on 127.0.0.1:$1
  ldapsearch -x -LLL -o nettimeout=2 -H "ldap://127.0.0.1:${1:-389}" -s base -b "" defaultNamingContext >/dev/null 2>&1
}

# ---------------------------------------------------------------- 1. packages
stage_start install
# krb5-user (kinit) is not needed: samba-tool/ldb tools authenticate by NTLM or their own Kerberos
PKGS="samba samba-ad-dc samba-ad-provision samba-dsdb-modules samba-vfs-modules winbind ldb-tools ldap-utils"
missing=""
for p in $PKGS; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || missing="$missing $p"
done
if [ -n "$missing" ]; then
  echo "installing:$missing"
  # never let the packages' maintainer scripts start smbd/nmbd/samba-ad-dc
  made_policy=""
  if [ ! -e /usr/sbin/policy-rc.d ]; then
    printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d; chmod +x /usr/sbin/policy-rc.d; made_policy=1
  fi
  export DEBIAN_FRONTEND=noninteractive
  APTLOG=$(dirname "$BASE")/apt-install.log; mkdir -p "$(dirname "$BASE")"
  if ! apt-get install -y -q --no-install-recommends $missing >"$APTLOG" 2>&1; then
    apt-get update -q >/dev/null 2>&1
    apt-get install -y -q --no-install-recommends $missing >"$APTLOG" 2>&1
  fi
  if [ -n "$made_policy" ]; then rm -f /usr/sbin/policy-rc.d; fi
else
  echo "all packages already installed"
fi
stage_end

# ---------------------------------------------------------------- 2. /etc/hosts
stage_start hosts
# /etc/hosts may be a bind mount or otherwise not replaceable: edit in place.
if ! grep -qE "^127\.0\.0\.1[[:space:]]+$FQDN([[:space:]]|\$)" /etc/hosts; then
  echo "127.0.0.1 $FQDN $HOST" >> /etc/hosts
fi
if ! grep -qE "^127\.0\.0\.1[[:space:]]+$DNSDOMAIN([[:space:]]|\$)" /etc/hosts; then
  echo "127.0.0.1 $DNSDOMAIN" >> /etc/hosts
fi
# a second DC name on a loopback address where nothing listens (samba binds 127.0.0.1 only)
if ! grep -qE "^127\.0\.0\.2[[:space:]]+dc2\.$DNSDOMAIN([[:space:]]|\$)" /etc/hosts; then
  echo "127.0.0.2 dc2.$DNSDOMAIN dc2" >> /etc/hosts
fi
getent hosts $FQDN $DNSDOMAIN dc2.$DNSDOMAIN
stage_end

# ---------------------------------------------------------------- 3. provision
stage_start provision
if [ -f "$SAM" ] && [ -f "$BASE/.provisioned" ]; then
  echo "already provisioned in $BASE"
else
  rm -rf "$BASE"
  mkdir -p "$BASE/run" "$BASE/log" "$BASE/sock/ncalrpc" "$BASE/sock/winbindd" "$BASE/sock/ntp_signd"
  # Provision into a target dir: no /etc/samba, /var/lib/samba, /run/samba use.
  # (sysvol NTACLs need xattr support: fine on this ext4 as root.)
  samba-tool domain provision \
    --targetdir="$BASE" \
    --realm="$REALM" --domain="$DOMAIN" --host-name="$HOST" --host-ip=127.0.0.1 \
    --server-role=dc --dns-backend=NONE \
    --adminpass="$ADMINPASS" \
    --option="interfaces = lo" \
    --option="bind interfaces only = yes" \
    --option="pid directory = $BASE/run" \
    --option="ncalrpc dir = $BASE/sock/ncalrpc" \
    --option="winbindd socket directory = $BASE/sock/winbindd" \
    --option="ntp signd socket directory = $BASE/sock/ntp_signd" \
    --option="log file = $LOG" \
    --option="server services = $SERVICES" \
    >"$BASE/log/provision.log" 2>&1 || { tail -30 "$BASE/log/provision.log"; exit 1; }
  tail -3 "$BASE/log/provision.log"

  # --- anonymous read, done offline on sam.ldb (server not running yet) ---
  # 7th char of dSHeuristics = 2: allow anonymous LDAP operations beyond rootDSE.
  ldbmodify -H "$SAM" >"$BASE/log/anon.log" 2>&1 <<EOF
dn: CN=Directory Service,CN=Windows NT,CN=Services,CN=Configuration,$BASEDN
changetype: modify
replace: dSHeuristics
dSHeuristics: 0000002
EOF
  # Inheritable read/list ACE for ANONYMOUS LOGON (S-1-5-7) on each NC head;
  # Samba propagates inheritable ACEs to the existing children.
  for nc in "$BASEDN" "CN=Configuration,$BASEDN" "CN=Schema,CN=Configuration,$BASEDN"; do
    samba-tool dsacl set -H "$SAM" --objectdn="$nc" --action=allow \
      --sddl="(A;CI;RPLCLORC;;;AN)" >>"$BASE/log/anon.log" 2>&1
  done
  touch "$BASE/.provisioned"
fi
# Simple binds with a user and password over plain LDAP, as AD accepts them (so given credentials
# bind and a wrong password is a logon failure); provision does not write this option itself.
if ! grep -q 'ldap server require strong auth' "$CONF"; then
  sed -i 's/^\[global\]$/[global]\n\tldap server require strong auth = no/' "$CONF"
fi
stage_end

# ---------------------------------------------------------------- 4. start
stage_start start
running=""
if [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then
  running=$(cat "$PIDFILE")
fi
if [ -n "$running" ] && ldap_up 389; then
  echo "samba already running, pid $running"
else
  [ -n "$running" ] && { echo "stale samba pid $running not answering; stopping it"; kill "$running"; sleep 2; }
  # -D: daemonise, master pid goes to $PIDFILE
  samba -s "$CONF" -D --debuglevel=1
  for i in $(seq 1 120); do
    ldap_up 389 && break
    sleep 0.5
  done
  ldap_up 389 || { echo "samba did not answer on 389"; tail -40 "$LOG" 2>/dev/null; exit 1; }
  # a failing sub-task (e.g. winbindd) makes samba exit a moment after start: re-check
  sleep 1
  if ! { kill -0 "$(cat "$PIDFILE")" 2>/dev/null && ldap_up 389; }; then
    echo "samba died right after start"; tail -40 "$LOG" 2>/dev/null; exit 1
  fi
  echo "samba master pid $(cat "$PIDFILE")"
fi
stage_end

# ---------------------------------------------------------------- 5. checks
stage_start check
for port in 389 3268; do
  n=$(ldapsearch -x -LLL -H ldap://127.0.0.1:$port -b "$BASEDN" -s base dn 2>/dev/null | grep -c '^dn:' || true)
  echo "port $port: anonymous base read of $BASEDN -> $n entry"
done
n=$(ldapsearch -x -LLL -H ldap://127.0.0.1:389 -b "CN=Configuration,$BASEDN" -s one dn 2>/dev/null | grep -c '^dn:' || true)
echo "port 389: anonymous one-level under CN=Configuration -> $n entries"
n=$(ldapsearch -x -LLL -H ldap://127.0.0.1:389 -b "CN=Partitions,CN=Configuration,$BASEDN" "(&(objectCategory=crossRef)(nCName=$BASEDN))" nETBIOSName 2>/dev/null | grep -i '^nETBIOSName:' || true)
echo "port 389: anonymous crossRef search -> $n"
if ldapsearch -x -LLL -o nettimeout=2 -H ldap://dc2.$DNSDOMAIN:389 -s base -b "" dn >/dev/null 2>&1; then
  echo "dc2.$DNSDOMAIN:389 answers, but it must be offline"; exit 1
fi
echo "dc2.$DNSDOMAIN:389: refused (offline, as intended)"
stage_end

echo "== total $(elapsed "$T0")s"
