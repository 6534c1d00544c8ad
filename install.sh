#!/usr/bin/env bash
# Installs IXRORIO Remote: the program in /opt/priviren-rc, the root service systemd runs at boot
# (priviren-rc-agent.service, ddclient-linux --service) and the tray helper every desktop sign-in
# starts (/etc/xdg/autostart, ddclient-linux --ui).
#   sudo bash install.sh           from the source tree (publishes it; needs the .NET 10 SDK) or
#                                  from a folder that holds a built ddclient-linux
#   PREFIX=/tmp/try bash install.sh   writes everything under /tmp/try instead and starts nothing
set -euo pipefail
root=${PREFIX:-}
here=$(cd "$(dirname "$0")" && pwd)
opt=/opt/priviren-rc
[ -n "$root" ] || [ "$(id -u)" = 0 ] || { echo "Run it as root: sudo bash install.sh" >&2; exit 1; }

if [ -f "$here/src/ddclient-linux.csproj" ]; then
  build=$(mktemp -d)
  trap 'rm -rf "$build"' EXIT
  dotnet publish "$here/src" -c Release -o "$build"
elif [ -x "$here/ddclient-linux" ]; then
  build=$here
else
  echo "Neither the source tree nor a built ddclient-linux is next to install.sh." >&2
  exit 1
fi

# A running service holds the old files; it is stopped before they are replaced and started after.
if [ -z "$root" ] && [ -d /run/systemd/system ] && systemctl is-active -q priviren-rc-agent.service; then
  systemctl stop priviren-rc-agent.service
fi

mkdir -p "$root$opt"
cp -r "$build"/. "$root$opt"/
# Every user's tray helper runs the same program, so it must be readable by all.
chmod -R u=rwX,go=rX "$root$opt"
chmod 755 "$root$opt/ddclient-linux"

mkdir -p "$root/etc/systemd/system"
cat >"$root/etc/systemd/system/priviren-rc-agent.service" <<EOF
[Unit]
Description=IXRORIO Remote agent (remote support service)
Wants=network-online.target
After=network-online.target systemd-logind.service

[Service]
ExecStart=$opt/ddclient-linux --service
# Exit in the tray helper ends the service with 0: it stays off until turned on again.
Restart=on-failure
RestartSec=5
# /var/lib/priviren-rc (identity, trust list, unattended password) and /var/log/priviren-rc.
StateDirectory=priviren-rc
LogsDirectory=priviren-rc
# /run/priviren-rc holds ui.sock; every user's helper must reach it.
RuntimeDirectory=priviren-rc
RuntimeDirectoryMode=0755

[Install]
WantedBy=multi-user.target
EOF

mkdir -p "$root/etc/xdg/autostart"
cat >"$root/etc/xdg/autostart/priviren-rc-ui.desktop" <<EOF
[Desktop Entry]
Type=Application
Name=IXRORIO Remote
Comment=IXRORIO Remote's tray icon and Accept box
Exec=$opt/ddclient-linux --ui
Terminal=false
NoDisplay=true
X-GNOME-Autostart-enabled=true
EOF

if [ -z "$root" ] && [ -d /run/systemd/system ]; then
  systemctl daemon-reload
  systemctl enable --now priviren-rc-agent.service
  echo "Installed and started. The tray helper starts at the next sign-in, or now: $opt/ddclient-linux --ui &"
else
  echo "Installed under ${root:-/}; systemd is not running here, so nothing was started."
fi
