#!/usr/bin/env bash
# Arranca (start) o para (stop) todos los sustitutos que el programa necesita aqui:
# el panel (stubs/panel: PostgreSQL + el backend) y los dispositivos con su agente (stubs/caja).
# Con "start" imprime las variables para el programa: eval "$(stubs/sustitutos.sh start)".
set -e
raiz=$(cd "$(dirname "$0")/.." && pwd)
export RMTCTRL_ESTADO=${RMTCTRL_ESTADO:-/tmp/rmtctrl-estado}
case "$1" in
  start)
    mkdir -p "$RMTCTRL_ESTADO"
    "$raiz/stubs/panel/panel.sh" start >&2
    "$raiz/stubs/caja/caja.sh" start >&2
    echo "export RMTCTRL_ESTADO='$RMTCTRL_ESTADO'"
    echo "export RMTCTRL_PANEL='http://127.0.0.1:54321'"
    echo "export PATH='$raiz/stubs/bin:$raiz/stubs/wireguard:'\"\$PATH\""
    ;;
  stop)
    "$raiz/stubs/caja/caja.sh" stop >&2 || true
    "$raiz/stubs/panel/panel.sh" stop >&2 || true
    ;;
  *) echo "uso: $0 start|stop" >&2; exit 2 ;;
esac
