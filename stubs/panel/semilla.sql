-- semilla.sql: datos de ejemplo para el suplente del panel y las pruebas.
-- Se carga despues de src/panel/esquema.sql y stubs/panel/auth.sql, en una base
-- nueva en cada `panel.sh start`. Las horas son relativas a now().
-- Los id_soporte (ELD-0001...) e IPs 10.8.x los ponen los triggers del esquema;
-- las IPs 127.0.0.x vienen dadas: son direcciones locales donde una prueba
-- puede poner un agente de mentira.

-- Usuarios (clave entre parentesis)
SELECT auth.alta('super@rmtctrl.test',   'Super2026!');     -- superadmin
SELECT auth.alta('admin@rmtctrl.test',   'Admin2026!');     -- admin de ELD
SELECT auth.alta('tecnico@rmtctrl.test', 'Tecnico2026!');   -- tecnico de ELD

INSERT INTO superadmins (correo) VALUES ('super@rmtctrl.test');

INSERT INTO organizaciones (id, nombre, prefijo, red, creado) VALUES
    ('e1d00000-0000-4000-8000-000000000001', 'El Delio',       'ELD', 1, now() - interval '90 days'),
    ('e1d00000-0000-4000-8000-000000000002', 'Norte Sistemas', 'NOR', 2, now() - interval '30 days');

INSERT INTO miembros (org_id, correo, rol) VALUES
    ('e1d00000-0000-4000-8000-000000000001', 'admin@rmtctrl.test',   'admin'),
    ('e1d00000-0000-4000-8000-000000000001', 'tecnico@rmtctrl.test', 'tecnico');

-- Cajas, en este orden (el trigger numera ELD-0001, ELD-0002, ...)
INSERT INTO cajas (id, org_id, estado, ip_tunel, cliente, nombre_dispositivo, ubicacion, merchant_id,
                   merchant_nombre, contacto, telefono, correo, notas, ip_publica, modelo, chip, android,
                   version_agente, ultimo_contacto, geo_ciudad, geo_region, geo_pais, geo_proveedor, creado, diagnostico)
VALUES
    -- ELD-0001: activa por root, en linea, paquete viejo (ofrece "Mover al agente nuevo")
    ('ca1a0000-0000-4000-8000-000000000001', 'e1d00000-0000-4000-8000-000000000001', 'activa', '127.0.0.2',
     'Farmacia Sol', 'Caja 1', 'Sucursal Centro', 'M-10021', 'Farmacia Sol C.A.', 'Marta Rivas', '+58 412 555 0101',
     'marta@farmaciasol.test', 'Caja principal del mostrador', '190.202.10.11', 'X96 Max Plus', 'Amlogic S905X3', '11',
     '1.4.7', now() - interval '2 minutes', 'Valencia', 'Carabobo', 'VE', 'CANTV', now() - interval '60 days',
     '{"via":"root","root":true,"tipo":"tvbox","paquete":"com.elvavex.agente","canal":"directo",
       "equipo":"Batería 80 % · WiFi -55 dBm 72 Mbps · Libre 3.2 GB · Encendido 2 días",
       "pantalla":"1920x1080 · 60 Hz","Túnel":"✓ handshake hace 1 min","Hora":"✓ sincronizada",
       "abi":"arm64-v8a","sdk":"30"}'),
    -- ELD-0002: activa por app, con visor
    ('ca1a0000-0000-4000-8000-000000000002', 'e1d00000-0000-4000-8000-000000000001', 'activa', '127.0.0.3',
     'Restaurante Luna', 'Caja barra', 'Av. Bolivar', 'M-10087', 'Luna Gastro', 'Pedro Luna', '+58 414 555 0202',
     NULL, NULL, '190.202.10.12', 'Sunmi V2s', 'MediaTek MT6762', '11',
     '1.4.7', now() - interval '1 minute', 'Valencia', 'Carabobo', 'VE', 'Movilnet', now() - interval '45 days',
     '{"via":"app","root":false,"tipo":"terminal","paquete":"com.cyderix.rmtctrl","canal":"directo",
       "visor":"8787:tok-luna-8787","ajustes":true,"actualiza":"espera_confirmar",
       "Control por app":"✓ activado","Túnel":"✓ ok"}'),
    -- ELD-0003: activa, sin senal hace 3 h (pasa el umbral de 60 min), cambio de ubicacion
    ('ca1a0000-0000-4000-8000-000000000003', 'e1d00000-0000-4000-8000-000000000001', 'activa', '127.0.0.4',
     'Panaderia Trigo', 'Caja 2', 'Naguanagua', NULL, NULL, 'Luis Perez', '+58 424 555 0303',
     NULL, NULL, '200.44.1.9', 'H96 Max', 'Rockchip RK3318', '10',
     '1.4.5', now() - interval '3 hours', 'Maracay', 'Aragua', 'VE', 'Inter', now() - interval '20 days',
     '{"via":"root","root":true,"canal":"play","paquete":"com.cyderix.rmtctrl","tipo":"tvbox"}'),
    -- ELD-0004: pendiente, sin IP (la registro el agente sin codigo)
    ('ca1a0000-0000-4000-8000-000000000004', 'e1d00000-0000-4000-8000-000000000001', 'pendiente', NULL,
     'Sin asignar', NULL, NULL, NULL, NULL, NULL, NULL,
     NULL, 'Registrada por el agente (sin código)', '190.202.10.40', 'X96 Mini', 'Amlogic S905W', '9',
     '1.4.7', now() - interval '5 minutes', NULL, NULL, NULL, NULL, now() - interval '1 hour',
     '{"via":"root","root":true,"canal":"directo","paquete":"com.cyderix.rmtctrl","tipo":"tvbox"}'),
    -- NOR-0001: activa por app, sin visor (el usuario apago el control)
    ('ca1a0000-0000-4000-8000-000000000005', 'e1d00000-0000-4000-8000-000000000002', 'activa', '127.0.0.5',
     'Ferreteria Norte', 'Caja 1', 'Barquisimeto', 'M-20001', 'Ferrenorte', 'Ana Gil', '+58 416 555 0505',
     NULL, NULL, '186.14.2.77', 'PAX A920', 'Qualcomm', '10',
     '1.4.7', now() - interval '4 minutes', 'Barquisimeto', 'Lara', 'VE', 'Digitel', now() - interval '10 days',
     '{"via":"app","root":false,"canal":"play","Control por app":"✗ apagado por el usuario"}'),
    -- Pendiente SIN organizacion: solo la ve el superadmin
    ('ca1a0000-0000-4000-8000-000000000006', NULL, 'pendiente', NULL,
     'Sin asignar', NULL, NULL, NULL, NULL, NULL, NULL,
     NULL, 'Registrada por el agente (sin código)', '201.249.3.3', 'MXQ Pro', 'Amlogic S905', '7.1',
     '1.4.7', now() - interval '10 minutes', NULL, NULL, NULL, NULL, now() - interval '30 minutes',
     '{"via":"root","root":true,"canal":"directo","paquete":"com.cyderix.rmtctrl","tipo":"tvbox"}');

-- ELD-0003 se movio de ciudad hace 2 h
UPDATE cajas SET ant_ciudad = 'Valencia', ant_region = 'Carabobo', ant_pais = 'VE', ant_proveedor = 'CANTV',
                 geo_cambio = now() - interval '2 hours'
 WHERE id = 'ca1a0000-0000-4000-8000-000000000003';

-- Codigos: uno vigente (ELD), uno vencido y uno usado (esos dos no se muestran)
INSERT INTO codigos_instalacion (codigo, cliente, nombre_dispositivo, ubicacion, org_id, creado, expira, usado) VALUES
    ('ELD4K7QX', 'Libreria Papiro', 'Caja 1', 'Centro', 'e1d00000-0000-4000-8000-000000000001',
     now() - interval '1 hour', now() + interval '23 hours', NULL),
    ('VNC9Z2WQ', 'Kiosko Viejo', NULL, NULL, 'e1d00000-0000-4000-8000-000000000001',
     now() - interval '30 hours', now() - interval '6 hours', NULL),
    ('USD5H8RT', 'Farmacia Sol', 'Caja 1', NULL, 'e1d00000-0000-4000-8000-000000000001',
     now() - interval '61 days', now() - interval '60 days', now() - interval '60 days');

INSERT INTO sesiones (caja_id, tecnico, descripcion, fecha) VALUES
    ('ca1a0000-0000-4000-8000-000000000001', 'tecnico@rmtctrl.test', 'Configure la impresora fiscal', now() - interval '3 days'),
    ('ca1a0000-0000-4000-8000-000000000001', 'admin@rmtctrl.test',   'Actualice el agente a 1.4.7',   now() - interval '1 day');

INSERT INTO rmtctrl_config (clave, valor) VALUES
    ('wg_server_pub', 'KzK3Zi3nbm7jojeh61ySuP/LyMtj+Bl527UURJ6onE8='),
    ('wg_endpoint',   '127.0.0.1:51820'),
    ('apk_code',      '7');

INSERT INTO alertas_config (clave, valor) VALUES ('minutos', '60');
