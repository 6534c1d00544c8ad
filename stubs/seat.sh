#!/usr/bin/env bash
# Stand-in for the seat: logind and the display manager, which don't run here.
# It writes the records logind keeps under /run/systemd (libsystemd reads those files itself) and,
# for an X11 desktop, starts the seat's X server as a display manager would start Xorg: Xvfb run
# under the name Xorg, with its -auth file owned by the seat's user.
#   stubs/seat.sh x11 USER [N]    USER signed in to an X11 desktop on display :N (default 7), VT 7
#   stubs/seat.sh wayland USER    USER signed in to a Wayland desktop on VT 7 (records only)
#   stubs/seat.sh stop            takes the records down and stops the X server
# For x11 it prints the DISPLAY and XAUTHORITY that the user's programs use.
set -euo pipefail
run=/run/priviren-rc-seat
sid=2

stop() {
  [ -f $run/xorg.pid ] && kill "$(cat $run/xorg.pid)" 2>/dev/null || true
  rm -rf $run /run/systemd/seats/seat0 /run/systemd/sessions/$sid
}

case "${1:-}" in
  x11|wayland)
    type=$1 user=${2:?which user is signed in?} n=${3:-7}
    stop
    id -u "$user" >/dev/null 2>&1 || useradd -m "$user"
    uid=$(id -u "$user")
    mkdir -p $run /run/systemd/seats /run/systemd/sessions
    display=""
    if [ "$type" = x11 ]; then
      display=":$n"
      auth=$run/xauth-$user
      : >"$auth"
      xauth -q -f "$auth" add "$display" . "$(od -An -N16 -tx1 /dev/urandom | tr -d ' \n')"
      chown "$user" "$auth"
      ln -sf "$(command -v Xvfb)" $run/Xorg
      $run/Xorg "$display" -auth "$auth" -nolisten tcp -screen 0 1280x800x24 >$run/xorg.log 2>&1 &
      echo $! >$run/xorg.pid
      for _ in $(seq 50); do [ -e /tmp/.X11-unix/X$n ] && break; sleep 0.1; done
      echo "DISPLAY=$display XAUTHORITY=$auth"
    fi
    printf 'UID=%s\nUSER=%s\nACTIVE=1\nSTATE=active\nCLASS=user\nTYPE=%s\nDISPLAY=%s\nVTNR=7\nSEAT=seat0\n' \
      "$uid" "$user" "$type" "$display" >/run/systemd/sessions/$sid
    printf 'ACTIVE=%s\nACTIVE_UID=%s\nSESSIONS=%s\nUIDS=%s\n' $sid "$uid" $sid "$uid" >/run/systemd/seats/seat0
    ;;
  stop) stop ;;
  *) echo "usage: stubs/seat.sh x11 USER [N] | wayland USER | stop" >&2; exit 2 ;;
esac
