#!/usr/bin/env bash
# Startet, was die Tests brauchen (Xvfb mit openbox, sway headless, einen Sitzungsbus), und dann die Tests.
# Aufruf aus der Wurzel des Projekts: bash tests/run.sh [Argumente für dotnet test]
set -euo pipefail
cd "$(dirname "$0")/.."
export XDG_RUNTIME_DIR=$(mktemp -d)
chmod 700 "$XDG_RUNTIME_DIR"
pids=()
aufraeumen() { kill "${pids[@]}" 2>/dev/null || true; rm -rf "$XDG_RUNTIME_DIR" 2>/dev/null || true; }
trap aufraeumen EXIT

# X11: ein freier Bildschirm mit EWMH-Fenstermanager.
nummer=57
while [ -e /tmp/.X11-unix/X$nummer ] || [ -e /tmp/.X$nummer-lock ]; do nummer=$((nummer + 1)); done
Xvfb :$nummer -screen 0 1024x768x24 -nolisten tcp -noreset >/dev/null 2>&1 & pids+=($!)
export DISPLAY=:$nummer
for _ in $(seq 50); do xdpyinfo >/dev/null 2>&1 && break; sleep 0.1; done
openbox >/dev/null 2>&1 & pids+=($!)

# Sitzungsbus.
eval "$(dbus-daemon --session --fork --print-address=1 --print-pid=1 | { read -r a; read -r p; echo "export DBUS_SESSION_BUS_ADDRESS='$a'; buspid=$p"; })"
pids+=($buspid)

# Wayland: sway headless als nobody (sway verweigert root); Clients verbinden sich mit seinem Socket.
chown 65534:65534 "$XDG_RUNTIME_DIR"
echo 'output HEADLESS-1 resolution 1024x768' > "$XDG_RUNTIME_DIR/sway.conf"
env -i PATH=/usr/bin:/bin HOME=/tmp XDG_RUNTIME_DIR="$XDG_RUNTIME_DIR" WLR_BACKENDS=headless WLR_LIBINPUT_NO_DEVICES=1 \
    WLR_RENDERER=pixman WLR_HEADLESS_OUTPUTS=1 setpriv --reuid=65534 --regid=65534 --clear-groups \
    sway -c "$XDG_RUNTIME_DIR/sway.conf" >"$XDG_RUNTIME_DIR/sway.log" 2>&1 & pids+=($!)
for _ in $(seq 100); do ls "$XDG_RUNTIME_DIR"/wayland-* >/dev/null 2>&1 && break; sleep 0.1; done
export TEST_WAYLAND_DISPLAY=$(basename "$(ls "$XDG_RUNTIME_DIR"/wayland-* | grep -v lock | head -1)")
export SWAYSOCK=$(ls "$XDG_RUNTIME_DIR"/sway-ipc.* 2>/dev/null | head -1)

dotnet build beispiel --nologo -v q
dotnet test tests/Wellavik.UI.Hosts.Linux.Tests "$@"
