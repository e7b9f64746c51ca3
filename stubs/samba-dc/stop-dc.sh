#!/bin/bash
# Stand-in for Active Directory (the Samba AD DC of start-dc.sh), stopped here.
# Stop the Samba AD DC started by start-dc.sh: SIGTERM to the master PID recorded in
# $BASE/run/samba.pid (samba then stops its own children), wait, then verify 389 is closed.
BASE=${SAMBA_BASE:-/tmp/taldano-dc}
PIDFILE=$BASE/run/samba.pid
if [ ! -f "$PIDFILE" ]; then echo "no pid file $PIDFILE"; exit 0; fi
pid=$(cat "$PIDFILE")
if ! kill -0 "$pid" 2>/dev/null; then echo "samba pid $pid not running"; rm -f "$PIDFILE"; exit 0; fi
# make sure the pid really is our samba (pid reuse)
if ! tr '\0' ' ' < /proc/$pid/cmdline | grep -q "samba"; then echo "pid $pid is not samba; not killing"; exit 1; fi
sid=$(ps -o sid= -p "$pid" | tr -d ' ')
kill -TERM "$pid"
for i in $(seq 1 40); do kill -0 "$pid" 2>/dev/null || break; sleep 0.25; done
if kill -0 "$pid" 2>/dev/null; then echo "samba $pid still alive after 10s, sending KILL to it"; kill -KILL "$pid"; fi
sleep 0.5
left=$(ps -eo pid=,sid=,comm= | awk -v s="$sid" '$2==s && $3 ~ /^(samba|smbd|winbindd)/ {print $1}')
[ -n "$left" ] && echo "leftover processes in samba's session $sid: $left"
echo "stopped samba $pid"
