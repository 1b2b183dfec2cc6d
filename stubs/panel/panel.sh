#!/usr/bin/env bash
# panel.sh start|stop - el suplente del panel para desarrollo y pruebas.
#
# start: crea (si falta) un cluster de PostgreSQL en $RMTCTRL_PG_DATA (/tmp/rmtctrl-pg),
#        lo arranca en 127.0.0.1:$RMTCTRL_PG_PORT (55432) como el usuario postgres,
#        si la base no existe (o con RMTCTRL_SEMILLA=1) la carga NUEVA con src/panel/esquema.sql
#        + auth.sql + semilla.sql; si no, sigue con sus datos (y las sesiones abiertas),
#        compila el suplente (una vez) y lo deja corriendo en 127.0.0.1:$RMTCTRL_PANEL_PORT (54321).
# stop:  para el suplente y PostgreSQL.
set -euo pipefail

AQUI=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
RAIZ=$(cd "$AQUI/../.." && pwd)
DATOS=${RMTCTRL_PG_DATA:-/tmp/rmtctrl-pg}
PG_PUERTO=${RMTCTRL_PG_PORT:-55432}
PUERTO=${RMTCTRL_PANEL_PORT:-54321}
ESTADO=${DATOS}-suplente          # pid y log del suplente
BASE=rmtctrl
export DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1

# Los binarios de PostgreSQL: en el PATH o donde los deja el paquete de Debian.
buscar_pg() {
    PGBIN=""
    if command -v initdb >/dev/null && command -v pg_ctl >/dev/null; then
        PGBIN=$(dirname "$(command -v pg_ctl)")
    else
        for d in /usr/lib/postgresql/15/bin /usr/lib/postgresql/*/bin; do
            if [ -x "$d/pg_ctl" ] && [ -x "$d/initdb" ]; then PGBIN=$d; break; fi
        done
    fi
    PSQL=$(command -v psql || true)
    [ -z "$PSQL" ] && [ -n "$PGBIN" ] && [ -x "$PGBIN/psql" ] && PSQL=$PGBIN/psql
    [ -n "$PGBIN" ] && [ -n "$PSQL" ]
}

if ! buscar_pg; then
    if [ "$(id -u)" = 0 ] && command -v apt-get >/dev/null; then
        echo "panel.sh: instalando PostgreSQL (apt)..."
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
    fi
    buscar_pg || { echo "panel.sh: no encuentro initdb/pg_ctl/psql de PostgreSQL" >&2; exit 1; }
fi

# PostgreSQL no corre como root: como root se usa el usuario postgres.
como_pg() {
    if [ "$(id -u)" = 0 ]; then
        if command -v runuser >/dev/null; then (cd / && runuser -u postgres -- "$@")
        else (cd / && su postgres -s /bin/sh -c "$(printf '%q ' "$@")"); fi
    else "$@"; fi
}

sql() { PGOPTIONS="-c client_min_messages=warning" "$PSQL" -X -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$PG_PUERTO" -U postgres "$@"; }

parar_suplente() {
    if [ -f "$ESTADO/pid" ]; then
        pid=$(cat "$ESTADO/pid")
        if kill -0 "$pid" 2>/dev/null; then
            kill "$pid"
            for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
        fi
        rm -f "$ESTADO/pid"
    fi
}

arrancar() {
    # 1. El cluster
    if [ ! -f "$DATOS/PG_VERSION" ]; then
        mkdir -p "$DATOS"
        [ "$(id -u)" = 0 ] && chown postgres: "$DATOS"
        chmod 700 "$DATOS"
        como_pg "$PGBIN/initdb" -D "$DATOS" -U postgres -A trust -E UTF8 --locale=C.UTF-8 >/dev/null
    fi
    if ! como_pg "$PGBIN/pg_ctl" -D "$DATOS" status >/dev/null 2>&1; then
        como_pg "$PGBIN/pg_ctl" -D "$DATOS" -l "$DATOS/postgres.log" -w -t 60 \
            -o "-h 127.0.0.1 -p $PG_PUERTO -c unix_socket_directories=''" start >/dev/null
    fi

    # 2. Una base nueva con el esquema y la semilla (si falta o se pide)
    if [ "${RMTCTRL_SEMILLA:-}" = 1 ] || [ -z "$(sql -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = '$BASE'")" ]; then
        sql -d postgres -c "DROP DATABASE IF EXISTS $BASE WITH (FORCE)" -c "CREATE DATABASE $BASE"
        sql -d "$BASE" -f "$RAIZ/src/panel/esquema.sql" -f "$AQUI/auth.sql" -f "$AQUI/semilla.sql" >/dev/null
    fi

    # 3. El suplente: se compila una vez (o si cambio su codigo)
    dll="$AQUI/bin/Release/net10.0/PanelSuplente.dll"
    if [ ! -f "$dll" ] || [ "$AQUI/Program.cs" -nt "$dll" ] || [ "$AQUI/PanelSuplente.csproj" -nt "$dll" ]; then
        dotnet build "$AQUI/PanelSuplente.csproj" -c Release -v q -nologo >"$DATOS-build.log" 2>&1 \
            || { cat "$DATOS-build.log" >&2; echo "panel.sh: no compilo el suplente" >&2; exit 1; }
    fi
    parar_suplente
    mkdir -p "$ESTADO"
    RMTCTRL_PG="Host=127.0.0.1;Port=$PG_PUERTO;Username=postgres;Database=$BASE;Include Error Detail=true" \
        nohup dotnet "$dll" "$PUERTO" >"$ESTADO/log" 2>&1 </dev/null &
    echo $! >"$ESTADO/pid"

    # 4. Esperar a que conteste
    for _ in $(seq 150); do
        if (exec 3<>"/dev/tcp/127.0.0.1/$PUERTO") 2>/dev/null; then
            echo "Panel (suplente) listo en http://127.0.0.1:$PUERTO"
            return 0
        fi
        kill -0 "$(cat "$ESTADO/pid")" 2>/dev/null || break
        sleep 0.2
    done
    cat "$ESTADO/log" >&2
    echo "panel.sh: el suplente no contesto en 127.0.0.1:$PUERTO" >&2
    exit 1
}

case "${1:-}" in
    start) arrancar ;;
    stop)
        parar_suplente
        if [ -f "$DATOS/PG_VERSION" ] && como_pg "$PGBIN/pg_ctl" -D "$DATOS" status >/dev/null 2>&1; then
            como_pg "$PGBIN/pg_ctl" -D "$DATOS" -m fast -w stop >/dev/null
        fi
        echo "Panel (suplente) parado" ;;
    *) echo "uso: $0 start|stop" >&2; exit 2 ;;
esac
