#!/bin/sh
# caja.sh start|stop [argumentos de caja.py]
# Arranca en segundo plano el suplente de los equipos (caja.py) y espera a que el agente
# de 127.0.0.3:8787 conteste. Sin argumentos sirve los equipos de stubs/panel/semilla.sql.
DIR=$(cd "$(dirname "$0")" && pwd)
PIDF=${CAJA_PID:-/tmp/rmtctrl-caja.pid}
LOG=${CAJA_LOG:-/tmp/rmtctrl-caja.log}
ESPERAR=${CAJA_ESPERAR:-127.0.0.3:8787}

case "$1" in
start)
    shift
    if [ -f "$PIDF" ] && kill -0 "$(cat "$PIDF")" 2>/dev/null; then echo "caja.py ya corre (pid $(cat "$PIDF"))"; exit 0; fi
    python3 "$DIR/caja.py" "$@" >"$LOG" 2>&1 &
    echo $! >"$PIDF"
    for i in $(seq 1 50); do
        if python3 -c "import socket,sys; h,p=sys.argv[1].split(':'); socket.create_connection((h,int(p)),1).close()" "$ESPERAR" 2>/dev/null; then
            echo "caja.py arriba (pid $(cat "$PIDF")), $ESPERAR contesta"; exit 0
        fi
        kill -0 "$(cat "$PIDF")" 2>/dev/null || break
        sleep 0.2
    done
    echo "caja.py no arranco; mira $LOG" >&2; cat "$LOG" >&2; exit 1
    ;;
stop)
    if [ -f "$PIDF" ]; then kill "$(cat "$PIDF")" 2>/dev/null; rm -f "$PIDF"; echo "caja.py parado"; else echo "caja.py no corria"; fi
    ;;
*)
    echo "uso: $0 start|stop [--root IP]... [--app IP:PUERTO:TOKEN]..." >&2; exit 2
    ;;
esac
