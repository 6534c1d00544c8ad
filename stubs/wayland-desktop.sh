#!/usr/bin/env bash
# Stand-in for the display manager starting a GNOME session for USER: the user's session bus,
# PipeWire and WirePlumber, and mutter as the Wayland compositor — all Debian's real programs;
# mutter itself is real, headless, with one 800x600 virtual monitor. Then stubs/seat.sh says on
# the seat that USER is signed in to a Wayland desktop.
#   stubs/wayland-desktop.sh USER start   (needs mutter pipewire pipewire-bin wireplumber dbus-daemon)
#   stubs/wayland-desktop.sh USER stop    also takes the seat records down
# Clients reach the desktop with XDG_RUNTIME_DIR=/run/user/<uid> WAYLAND_DISPLAY=wayland-0.
set -euo pipefail
user=${1:?which user?}
here=$(cd "$(dirname "$0")" && pwd)
id -u "$user" >/dev/null 2>&1 || useradd -m "$user"
uid=$(id -u "$user")
rt=/run/user/$uid
state=/run/priviren-rc-wayland-$user

# A plain command (not a function), so that "$!" is the program itself.
as_user=(setpriv --reuid="$uid" --regid="$(id -g "$user")" --init-groups
  env -i PATH=/usr/local/bin:/usr/bin:/bin HOME="$(getent passwd "$user" | cut -d: -f6)" USER="$user"
  XDG_RUNTIME_DIR="$rt" DBUS_SESSION_BUS_ADDRESS="unix:path=$rt/bus" LANG=C.UTF-8)

stop() {
  # One at a time, mutter first while its bus is still there; what does not end in 3 s is killed.
  for p in mutter wireplumber pipewire bus; do
    [ -f "$state/$p.pid" ] || continue
    pid=$(cat "$state/$p.pid")
    kill "$pid" 2>/dev/null || continue
    for _ in $(seq 30); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    kill -9 "$pid" 2>/dev/null || true
  done
  rm -rf "$state" "$rt"
}

case "${2:-}" in
  start)
    stop
    # The desktop outlives this script, so it must not keep the caller's descriptors (such as
    # the seat lock of flock) open; bash's own script descriptor 255 closes on exec.
    for fd in /proc/$$/fd/*; do fd=${fd##*/}; if [ "$fd" -gt 2 ] && [ "$fd" != 255 ]; then eval "exec $fd>&-"; fi; done
    mkdir -p "$state" "$rt"
    chown "$user:" "$rt"; chmod 700 "$rt"
    "${as_user[@]}" dbus-daemon --session --address="unix:path=$rt/bus" --fork --print-pid >"$state/bus.pid"
    "${as_user[@]}" pipewire >"$state/pipewire.log" 2>&1 & echo $! >"$state/pipewire.pid"
    "${as_user[@]}" wireplumber >"$state/wireplumber.log" 2>&1 & echo $! >"$state/wireplumber.pid"
    "${as_user[@]}" mutter --headless --virtual-monitor 800x600 --wayland --no-x11 >"$state/mutter.log" 2>&1 &
    echo $! >"$state/mutter.pid"
    # Up once mutter offers screen sharing on the bus and WirePlumber, which links the screen
    # cast's stream to its reader, has its policy in PipeWire.
    for _ in $(seq 300); do
      if "${as_user[@]}" dbus-send --session --print-reply --dest=org.freedesktop.DBus /org/freedesktop/DBus \
           org.freedesktop.DBus.NameHasOwner string:org.gnome.Mutter.ScreenCast 2>/dev/null | grep -q true &&
         "${as_user[@]}" pw-cli ls Client 2>/dev/null | grep -q 'WirePlumber \[export\]'; then
        "$here/seat.sh" wayland "$user"
        echo "XDG_RUNTIME_DIR=$rt WAYLAND_DISPLAY=wayland-0"
        exit 0
      fi
      sleep 0.1
    done
    echo "mutter did not come up:" >&2
    tail -n 5 "$state"/*.log >&2
    exit 1 ;;
  stop) stop; "$here/seat.sh" stop ;;
  *) echo "usage: stubs/wayland-desktop.sh USER start|stop" >&2; exit 2 ;;
esac
