#!/usr/bin/env bash
# Arranca RMTCTRL aqui, bajo Mono, con todos sus sustitutos (ver README).
set -e
raiz=$(cd "$(dirname "$0")" && pwd)
dotnet build "$raiz/src/RMTCTRL.csproj" -nologo -v q >&2
eval "$("$raiz/stubs/sustitutos.sh" start)"
trap '"$raiz/stubs/sustitutos.sh" stop' EXIT
# Los ajustes de esta PC: el panel y la carpeta de scrcpy apuntan a los sustitutos.
conf="$HOME/.config/RMTCTRL/config.txt"
mkdir -p "$(dirname "$conf")"; touch "$conf"
sed -i '/^Panel=/d' "$conf"; echo "Panel=$RMTCTRL_PANEL" >> "$conf"
[ -n "$RMTCTRL_SIN_SCRCPY" ] || { sed -i '/^Scrcpy=/d' "$conf"; echo "Scrcpy=$raiz/stubs/scrcpy" >> "$conf"; }
if [ -z "$DISPLAY" ]; then
  Xvfb :77 -screen 0 1400x900x24 >/dev/null 2>&1 & xvfb=$!
  trap 'kill $xvfb; "$raiz/stubs/sustitutos.sh" stop' EXIT
  export DISPLAY=:77; echo "Sin pantalla: el programa corre en Xvfb $DISPLAY" >&2
fi
mono "$raiz/src/bin/Debug/net48/RMTCTRL.exe"
# Salir de la cuenta y cambiar de idioma reinician el programa: los sustitutos siguen mientras corra.
while pgrep -f "net48/RMTCTRL.exe" >/dev/null; do sleep 1; done
