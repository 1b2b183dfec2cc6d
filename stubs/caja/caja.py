#!/usr/bin/env python3
"""caja.py: SUPLENTE de los dispositivos Android del cliente con la app agente RMTCTRL.

Hace de los equipos de los datos de ejemplo, cada uno en su IP de tunel (127.0.0.x),
para que el panel les hable como a uno de verdad. Solo biblioteca estandar.

  equipo por root:  solo su adbd: acepta TCP en IP:5555 (el suplente de adb mira eso).
  equipo por app:   el agente en IP:PUERTO (HTTP, cabecera X-Token en cada pedido, 401 si no):
    /pantalla                      PNG 480x270 que dibuja lo que le llego (marca en el ultimo toque,
                                   linea del ultimo deslizamiento, una raya por letra escrita)
    /toque?x=&y=  /deslizar?x1=&y1=&x2=&y2=&ms=  /tecla?k=  /texto?t=
    /adb?on=1&min=30 | /adb?on=0   abre | cierra IP:5555 ("adb abierto 30 min" | "adb cerrado")
    /actualizar?ya=1               "abierto: ..." (muestra el aviso de actualizacion de Android)
    /estado                        JSON con lo recibido (para las pruebas)

Uso: caja.py [--root IP]... [--app IP:PUERTO:TOKEN]...
Sin argumentos: --root 127.0.0.2 --app 127.0.0.3:8787:tok-luna-8787
"""
import argparse
import json
import socket
import struct
import sys
import threading
import time
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

ANCHO, ALTO = 480, 270


class Adbd:
    """Un adbd de mentira: acepta conexiones en ip:5555 y las deja abiertas hasta que el otro cierre."""

    def __init__(self, ip):
        self.ip, self.sock = ip, None

    def abrir(self):
        if self.sock:
            return
        s = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        s.bind((self.ip, 5555))
        s.listen(16)
        self.sock = s
        threading.Thread(target=self._aceptar, args=(s,), daemon=True).start()

    def cerrar(self):
        s, self.sock = self.sock, None
        if s:
            try:
                s.shutdown(socket.SHUT_RDWR)
            except OSError:
                pass
            s.close()

    def _aceptar(self, s):
        while True:
            try:
                c, _ = s.accept()
            except OSError:
                return
            threading.Thread(target=self._atender, args=(c,), daemon=True).start()

    @staticmethod
    def _atender(c):
        c.settimeout(60)
        try:
            while c.recv(4096):
                pass
        except OSError:
            pass
        c.close()


def png(w, h, pix):
    """PNG RGB de 8 bits a partir de un bytearray w*h*3."""
    def trozo(tipo, datos):
        return struct.pack(">I", len(datos)) + tipo + datos + struct.pack(">I", zlib.crc32(tipo + datos) & 0xFFFFFFFF)
    filas = b"".join(b"\x00" + bytes(pix[y * w * 3:(y + 1) * w * 3]) for y in range(h))
    return (b"\x89PNG\r\n\x1a\n" + trozo(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0))
            + trozo(b"IDAT", zlib.compress(filas, 1)) + trozo(b"IEND", b""))


class Agente:
    """Estado de un equipo por app: lo que le llego y su ADB a demanda."""

    def __init__(self, ip, puerto, token):
        self.ip, self.puerto, self.token = ip, puerto, token
        self.adb = Adbd(ip)
        self.lock = threading.Lock()
        self.log, self.texto, self.toque, self.linea = [], "", None, None
        self.cuadros, self.actualizar, self.adb_hasta = 0, 0, 0

    def anotar(self, linea):
        with self.lock:
            self.log.append(linea)
            del self.log[:-200]

    def pantalla(self):
        pix = bytearray(b"\x24\x2b\x34" * (ANCHO * ALTO))

        def rect(x0, y0, x1, y1, color):
            x0, x1 = max(0, min(x0, x1)), min(ANCHO, max(x0, x1))
            for y in range(max(0, min(y0, y1)), min(ALTO, max(y0, y1))):
                pix[(y * ANCHO + x0) * 3:(y * ANCHO + x1) * 3] = color * (x1 - x0)

        with self.lock:
            self.cuadros += 1
            toque, linea, letras = self.toque, self.linea, len(self.texto)
        rect(0, 0, ANCHO, 18, b"\x1b\x5e\x3b")                            # barra de estado
        rect(int(time.time() * 60) % ANCHO, 4, int(time.time() * 60) % ANCHO + 30, 14, b"\xff\xff\xff")  # se mueve: en vivo
        for i in range(min(letras, 60)):                                  # una raya por letra escrita
            rect(10 + i * 7, ALTO - 16, 15 + i * 7, ALTO - 6, b"\xe6\xea\xf0")
        if linea:
            x1, y1, x2, y2 = linea
            for k in range(21):
                x, y = x1 + (x2 - x1) * k // 20, y1 + (y2 - y1) * k // 20
                rect(x - 2, y - 2, x + 3, y + 3, b"\x60\xaa\xf0")
        if toque:
            x, y = toque
            rect(x - 8, y - 1, x + 9, y + 2, b"\xf0\x60\x60")             # cruz roja en el ultimo toque
            rect(x - 1, y - 8, x + 2, y + 9, b"\xf0\x60\x60")
        return png(ANCHO, ALTO, pix)

    def estado(self):
        with self.lock:
            return {"log": list(self.log), "texto": self.texto, "toque": self.toque, "cuadros": self.cuadros,
                    "adb": self.adb.sock is not None, "actualizar": self.actualizar}

    def pedido(self, ruta, q):
        """(codigo, tipo, cuerpo) para una ruta ya con el token bueno."""
        n = lambda k, d=0: int(q.get(k, [d])[0])
        if ruta == "/pantalla":
            return 200, "image/png", self.pantalla()
        if ruta == "/estado":
            return 200, "application/json", json.dumps(self.estado()).encode()
        if ruta == "/toque":
            with self.lock:
                self.toque = (n("x"), n("y"))
            self.anotar("toque %d,%d" % self.toque)
            return 200, None, b"ok"
        if ruta == "/deslizar":
            with self.lock:
                self.linea = (n("x1"), n("y1"), n("x2"), n("y2"))
            self.anotar("deslizar %d,%d %d,%d %dms" % (self.linea + (n("ms", 300),)))
            return 200, None, b"ok"
        if ruta == "/tecla":
            self.anotar("tecla " + q.get("k", [""])[0])
            return 200, None, b"ok"
        if ruta == "/texto":
            t = q.get("t", [""])[0]
            with self.lock:
                self.texto += t
            self.anotar("texto " + t)
            return 200, None, b"ok"
        if ruta == "/adb":
            if n("on") == 1:
                minutos = n("min", 30)
                self.adb.abrir()
                self.adb_hasta = time.time() + minutos * 60
                self.anotar("adb on %d" % minutos)
                return 200, None, ("adb abierto %d min" % minutos).encode()
            self.adb.cerrar()
            self.adb_hasta = 0
            self.anotar("adb off")
            return 200, None, b"adb cerrado"
        if ruta == "/actualizar":
            with self.lock:
                self.actualizar += 1
            self.anotar("actualizar")
            return 200, None, "abierto: el equipo muestra el aviso de actualización".encode()
        return 404, None, b"no existe"

    def vigilar(self):
        """Cierra el ADB a demanda cuando se acaban sus minutos."""
        while True:
            time.sleep(1)
            if self.adb_hasta and time.time() > self.adb_hasta:
                self.adb.cerrar()
                self.adb_hasta = 0
                self.anotar("adb se cerro solo")


def servidor(agente):
    class Manejador(BaseHTTPRequestHandler):
        def do_GET(self):
            u = urlparse(self.path)
            if self.headers.get("X-Token", "") != agente.token:
                codigo, tipo, cuerpo = 401, None, "token incorrecto".encode()
            else:
                codigo, tipo, cuerpo = agente.pedido(u.path, parse_qs(u.query))
            self.send_response(codigo)
            self.send_header("Content-Type", tipo or "text/plain; charset=utf-8")
            self.send_header("Content-Length", str(len(cuerpo)))
            self.end_headers()
            self.wfile.write(cuerpo)

        def log_message(self, *a):
            pass

    ThreadingHTTPServer.allow_reuse_address = True
    srv = ThreadingHTTPServer((agente.ip, agente.puerto), Manejador)
    srv.daemon_threads = True
    return srv


def main():
    ap = argparse.ArgumentParser(description="Suplente de los equipos con el agente RMTCTRL")
    ap.add_argument("--root", action="append", default=[], metavar="IP")
    ap.add_argument("--app", action="append", default=[], metavar="IP:PUERTO:TOKEN")
    a = ap.parse_args()
    if not a.root and not a.app:
        a.root, a.app = ["127.0.0.2"], ["127.0.0.3:8787:tok-luna-8787"]
    for ip in a.root:
        Adbd(ip).abrir()
    servidores = []
    for texto in a.app:
        ip, puerto, token = texto.split(":", 2)
        ag = Agente(ip, int(puerto), token)
        threading.Thread(target=ag.vigilar, daemon=True).start()
        servidores.append(servidor(ag))
    for srv in servidores:
        threading.Thread(target=srv.serve_forever, daemon=True).start()
    print("caja.py: root %s, app %s" % (a.root, a.app), flush=True)
    try:
        while True:
            time.sleep(3600)
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
