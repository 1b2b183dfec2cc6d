-- =====================================================================
-- esquema.sql
-- El esquema del panel de RMTCTRL (PostgreSQL 15, sin extensiones).
-- Tablas, reglas (triggers) y permisos (RLS) que el programa espera.
--
-- El usuario que entra se lee de la variable de la transaccion
-- 'rmtctrl.correo' (la pone quien atiende la peticion, con set_config) y
-- las consultas corren con el rol sin privilegios 'rmtctrl_usuario', asi
-- que las politicas de abajo se aplican siempre.
-- =====================================================================

DO $$ BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'rmtctrl_usuario') THEN
        CREATE ROLE rmtctrl_usuario NOLOGIN;
    END IF;
END $$;

-- ---------------------------------------------------------------------
-- Tablas
-- ---------------------------------------------------------------------
CREATE TABLE organizaciones (
    id       uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    nombre   text NOT NULL,
    prefijo  text NOT NULL UNIQUE CHECK (prefijo ~ '^[A-Z0-9]{1,12}$'),
    red      int  NOT NULL UNIQUE CHECK (red BETWEEN 0 AND 254),   -- 10.8.<red>.0/24
    creado   timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE miembros (
    org_id  uuid NOT NULL REFERENCES organizaciones(id) ON DELETE CASCADE,
    correo  text NOT NULL,
    rol     text NOT NULL DEFAULT 'tecnico' CHECK (rol IN ('admin', 'tecnico')),
    PRIMARY KEY (org_id, correo)
);

CREATE TABLE superadmins (
    correo text PRIMARY KEY
);

CREATE TABLE cajas (
    id                 uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    id_soporte         text UNIQUE,
    cliente            text,
    nombre_dispositivo text,
    ubicacion          text,
    merchant_id        text,
    merchant_nombre    text,
    contacto           text,
    telefono           text,
    correo             text,
    notas              text,
    estado             text NOT NULL DEFAULT 'pendiente'
                       CHECK (estado IN ('pendiente', 'activa', 'mantenimiento', 'inactiva')),
    org_id             uuid REFERENCES organizaciones(id) ON DELETE SET NULL,
    ip_tunel           text UNIQUE,
    ip_publica         text,
    modelo             text,
    chip               text,
    android            text,
    version_agente     text,
    ultimo_contacto    timestamptz,
    geo_ciudad         text,
    geo_region         text,
    geo_pais           text,
    geo_proveedor      text,
    ant_ciudad         text,
    ant_region         text,
    ant_pais           text,
    ant_proveedor      text,
    geo_cambio         timestamptz,
    diagnostico        jsonb CHECK (diagnostico IS NULL OR jsonb_typeof(diagnostico) = 'object'),
    creado             timestamptz NOT NULL DEFAULT now()
);
CREATE INDEX cajas_org ON cajas(org_id);

CREATE TABLE codigos_instalacion (
    codigo             text PRIMARY KEY,     -- lo pone el trigger si no llega
    cliente            text,
    nombre_dispositivo text,
    ubicacion          text,
    merchant_id        text,
    merchant_nombre    text,
    contacto           text,
    telefono           text,
    correo             text,
    notas              text,
    org_id             uuid REFERENCES organizaciones(id) ON DELETE CASCADE,
    creado             timestamptz NOT NULL DEFAULT now(),
    expira             timestamptz NOT NULL DEFAULT now() + interval '24 hours',
    usado              timestamptz
);

CREATE TABLE sesiones (
    id          bigserial PRIMARY KEY,
    caja_id     uuid NOT NULL REFERENCES cajas(id) ON DELETE CASCADE,
    tecnico     text,
    descripcion text,
    fecha       timestamptz NOT NULL DEFAULT now()
);
CREATE INDEX sesiones_caja ON sesiones(caja_id, fecha DESC);

CREATE TABLE rmtctrl_config (
    clave text PRIMARY KEY,
    valor text
);

CREATE TABLE alertas_config (
    clave text PRIMARY KEY,
    valor text
);

-- El peer WireGuard de cada tecnico. Su IP la pone el esquema: 10.8.255.2 a .254
-- (las orgs usan 10.8.1 a 10.8.254, el .1 de cada red es del servidor).
CREATE TABLE peers_tecnicos (
    correo       text PRIMARY KEY,
    wg_pub       text,
    pc           text,
    ultimo_visto timestamptz,
    ip_tunel     text UNIQUE
);

-- Llaves publicas de ADB que cada org autoriza en sus cajas.
CREATE TABLE llaves_adb (
    org_id uuid NOT NULL REFERENCES organizaciones(id) ON DELETE CASCADE,
    llave  text NOT NULL,
    creado timestamptz NOT NULL DEFAULT now(),
    PRIMARY KEY (org_id, llave)
);

-- ---------------------------------------------------------------------
-- Quien es el usuario
-- ---------------------------------------------------------------------
CREATE FUNCTION correo_actual() RETURNS text LANGUAGE sql STABLE AS $$
    SELECT lower(nullif(current_setting('rmtctrl.correo', true), ''))
$$;

CREATE FUNCTION es_superadmin() RETURNS boolean LANGUAGE sql STABLE SECURITY DEFINER
SET search_path = public AS $$
    SELECT EXISTS (SELECT 1 FROM superadmins WHERE lower(correo) = correo_actual())
$$;

-- Las orgs de las que el usuario es miembro (admin o tecnico).
CREATE FUNCTION mis_orgs() RETURNS SETOF uuid LANGUAGE sql STABLE SECURITY DEFINER
SET search_path = public AS $$
    SELECT org_id FROM miembros WHERE lower(correo) = correo_actual()
$$;

CREATE FUNCTION es_admin_de(p_org uuid) RETURNS boolean LANGUAGE sql STABLE SECURITY DEFINER
SET search_path = public AS $$
    SELECT EXISTS (SELECT 1 FROM miembros
                   WHERE org_id = p_org AND lower(correo) = correo_actual() AND rol = 'admin')
$$;

-- Ve (y cambia) lo de esa org: el superadmin todo, los demas solo sus orgs.
CREATE FUNCTION puede_org(p_org uuid) RETURNS boolean LANGUAGE sql STABLE AS $$
    SELECT es_superadmin() OR (p_org IS NOT NULL AND p_org IN (SELECT mis_orgs()))
$$;

-- ---------------------------------------------------------------------
-- Reglas de las cajas: ID de soporte e IP de tunel
-- ---------------------------------------------------------------------

-- La primera IP libre de la red de la org (.2 a .254; el .1 es del servidor).
CREATE FUNCTION ip_libre_org(p_org uuid) RETURNS text LANGUAGE plpgsql SECURITY DEFINER
SET search_path = public AS $$
DECLARE v_red int; v_ip text;
BEGIN
    SELECT red INTO v_red FROM organizaciones WHERE id = p_org FOR UPDATE;
    SELECT '10.8.' || v_red || '.' || h INTO v_ip
      FROM generate_series(2, 254) h
     WHERE NOT EXISTS (SELECT 1 FROM cajas WHERE ip_tunel = '10.8.' || v_red || '.' || h)
     ORDER BY h LIMIT 1;
    IF v_ip IS NULL THEN
        RAISE EXCEPTION 'No quedan IPs libres en la red 10.8.%.0/24', v_red;
    END IF;
    RETURN v_ip;
END $$;

-- El siguiente PREFIJO-0001 de la org.
CREATE FUNCTION id_soporte_siguiente(p_org uuid) RETURNS text LANGUAGE plpgsql SECURITY DEFINER
SET search_path = public AS $$
DECLARE v_pre text; v_n int;
BEGIN
    SELECT prefijo INTO v_pre FROM organizaciones WHERE id = p_org FOR UPDATE;
    SELECT coalesce(max(substring(id_soporte FROM length(v_pre) + 2)::int), 0) + 1 INTO v_n
      FROM cajas
     WHERE org_id = p_org AND id_soporte ~ ('^' || v_pre || '-[0-9]+$');
    RETURN v_pre || '-' || lpad(v_n::text, 4, '0');
END $$;

CREATE FUNCTION cajas_reglas() RETURNS trigger LANGUAGE plpgsql SECURITY DEFINER
SET search_path = public AS $$
DECLARE v_cambia_org boolean := TG_OP = 'INSERT' OR NEW.org_id IS DISTINCT FROM OLD.org_id;
BEGIN
    IF v_cambia_org THEN
        IF NEW.org_id IS NOT NULL THEN
            NEW.id_soporte := id_soporte_siguiente(NEW.org_id);
            -- Si ya tenia IP (se mueve de org), toma una de su red nueva.
            IF TG_OP = 'UPDATE' AND OLD.ip_tunel IS NOT NULL THEN
                NEW.ip_tunel := NULL;
                NEW.ip_tunel := ip_libre_org(NEW.org_id);
            END IF;
        ELSE
            NEW.id_soporte := 'PEND-' || upper(left(replace(NEW.id::text, '-', ''), 6));
            IF TG_OP = 'UPDATE' THEN NEW.ip_tunel := NULL; END IF;
        END IF;
    END IF;

    IF NEW.estado = 'activa' THEN
        IF NEW.org_id IS NULL THEN
            RAISE EXCEPTION 'Asigna una organizacion al dispositivo antes de activarlo.'
                USING HINT = 'Set org_id first.';
        END IF;
        IF NEW.ip_tunel IS NULL THEN
            NEW.ip_tunel := ip_libre_org(NEW.org_id);
        END IF;
    END IF;
    RETURN NEW;
END $$;

CREATE TRIGGER cajas_reglas BEFORE INSERT OR UPDATE ON cajas
    FOR EACH ROW EXECUTE FUNCTION cajas_reglas();

-- ---------------------------------------------------------------------
-- Codigos de instalacion: el codigo y la org por defecto
-- ---------------------------------------------------------------------
CREATE FUNCTION codigo_nuevo() RETURNS text LANGUAGE plpgsql AS $$
DECLARE v text; letras text := 'ABCDEFGHJKLMNPQRSTUVWXYZ23456789';   -- sin 0/O ni 1/I
BEGIN
    LOOP
        SELECT string_agg(substr(letras, 1 + floor(random() * length(letras))::int, 1), '')
          INTO v FROM generate_series(1, 8);
        EXIT WHEN NOT EXISTS (SELECT 1 FROM codigos_instalacion WHERE codigo = v);
    END LOOP;
    RETURN v;
END $$;

CREATE FUNCTION codigos_reglas() RETURNS trigger LANGUAGE plpgsql SECURITY DEFINER
SET search_path = public AS $$
DECLARE v_org uuid; v_n int;
BEGIN
    IF NEW.codigo IS NULL OR NEW.codigo = '' THEN
        NEW.codigo := codigo_nuevo();
    END IF;
    NEW.creado := coalesce(NEW.creado, now());
    NEW.expira := coalesce(NEW.expira, now() + interval '24 hours');
    -- Sin org: la del usuario, si tiene exactamente una.
    IF NEW.org_id IS NULL THEN
        SELECT count(*), min(org_id::text)::uuid INTO v_n, v_org
          FROM miembros WHERE lower(correo) = correo_actual();
        IF v_n = 1 THEN NEW.org_id := v_org; END IF;
    END IF;
    RETURN NEW;
END $$;

CREATE TRIGGER codigos_reglas BEFORE INSERT ON codigos_instalacion
    FOR EACH ROW EXECUTE FUNCTION codigos_reglas();

-- ---------------------------------------------------------------------
-- Peer del tecnico: su IP la pone el esquema y no cambia
-- ---------------------------------------------------------------------
CREATE FUNCTION peers_reglas() RETURNS trigger LANGUAGE plpgsql SECURITY DEFINER
SET search_path = public AS $$
BEGIN
    NEW.correo := lower(NEW.correo);
    IF TG_OP = 'UPDATE' AND OLD.ip_tunel IS NOT NULL THEN
        NEW.ip_tunel := OLD.ip_tunel;
        RETURN NEW;
    END IF;
    PERFORM pg_advisory_xact_lock(hashtext('peers_tecnicos'));
    SELECT '10.8.255.' || h INTO NEW.ip_tunel
      FROM generate_series(2, 254) h
     WHERE NOT EXISTS (SELECT 1 FROM peers_tecnicos WHERE ip_tunel = '10.8.255.' || h)
     ORDER BY h LIMIT 1;
    IF NEW.ip_tunel IS NULL THEN
        RAISE EXCEPTION 'No quedan IPs libres para tecnicos (10.8.255.0/24)';
    END IF;
    RETURN NEW;
END $$;

CREATE TRIGGER peers_reglas BEFORE INSERT OR UPDATE ON peers_tecnicos
    FOR EACH ROW EXECUTE FUNCTION peers_reglas();

-- ---------------------------------------------------------------------
-- Funciones que llama el programa (/rest/v1/rpc/...)
-- ---------------------------------------------------------------------

-- {superadmin, orgs:[{id,nombre,prefijo,rol,red}]} del usuario.
CREATE FUNCTION contexto() RETURNS json LANGUAGE sql STABLE SECURITY DEFINER
SET search_path = public AS $$
    SELECT json_build_object(
        'superadmin', es_superadmin(),
        'orgs', coalesce((
            SELECT json_agg(json_build_object('id', o.id, 'nombre', o.nombre, 'prefijo', o.prefijo,
                                              'rol', x.rol, 'red', o.red) ORDER BY o.red)
              FROM organizaciones o
              JOIN (SELECT id AS org_id, 'admin'::text AS rol FROM organizaciones WHERE es_superadmin()
                    UNION ALL
                    SELECT org_id, rol FROM miembros
                     WHERE lower(correo) = correo_actual() AND NOT es_superadmin()) x
                ON x.org_id = o.id), '[]'::json))
$$;

CREATE FUNCTION crear_organizacion(p_nombre text, p_prefijo text, p_admin text)
RETURNS uuid LANGUAGE plpgsql SECURITY DEFINER SET search_path = public AS $$
DECLARE v_id uuid; v_red int; v_pre text := upper(trim(coalesce(p_prefijo, '')));
BEGIN
    IF NOT es_superadmin() THEN
        RAISE EXCEPTION 'Solo el superadmin crea organizaciones.' USING ERRCODE = '42501';
    END IF;
    IF trim(coalesce(p_nombre, '')) = '' THEN
        RAISE EXCEPTION 'Falta el nombre de la organizacion.';
    END IF;
    IF v_pre !~ '^[A-Z0-9]{1,12}$' THEN
        RAISE EXCEPTION 'El prefijo debe ser de 1 a 12 letras o numeros.';
    END IF;
    LOCK TABLE organizaciones IN SHARE ROW EXCLUSIVE MODE;
    SELECT min(r) INTO v_red FROM generate_series(1, 254) r
     WHERE NOT EXISTS (SELECT 1 FROM organizaciones WHERE red = r);
    IF v_red IS NULL THEN
        RAISE EXCEPTION 'No quedan redes libres (10.8.1 a 10.8.254).';
    END IF;
    INSERT INTO organizaciones (nombre, prefijo, red)
    VALUES (trim(p_nombre), v_pre, v_red) RETURNING id INTO v_id;
    IF trim(coalesce(p_admin, '')) <> '' THEN
        INSERT INTO miembros (org_id, correo, rol) VALUES (v_id, lower(trim(p_admin)), 'admin');
    END IF;
    RETURN v_id;
END $$;

CREATE FUNCTION agregar_llave_adb(p_org uuid, p_llave text)
RETURNS integer LANGUAGE plpgsql SECURITY DEFINER SET search_path = public AS $$
DECLARE v_n int;
BEGIN
    IF NOT (p_org IN (SELECT mis_orgs()) OR es_superadmin()) THEN
        RAISE EXCEPTION 'No eres miembro de esa organizacion.' USING ERRCODE = '42501';
    END IF;
    IF trim(coalesce(p_llave, '')) = '' THEN
        RAISE EXCEPTION 'Falta la llave ADB.';
    END IF;
    INSERT INTO llaves_adb (org_id, llave) VALUES (p_org, trim(p_llave)) ON CONFLICT DO NOTHING;
    SELECT count(*) INTO v_n FROM llaves_adb WHERE org_id = p_org;
    RETURN v_n;
END $$;

-- ---------------------------------------------------------------------
-- Permisos: el rol de las peticiones toca las tablas, las politicas filtran
-- ---------------------------------------------------------------------
GRANT USAGE ON SCHEMA public TO rmtctrl_usuario;
GRANT SELECT, INSERT, UPDATE, DELETE ON ALL TABLES IN SCHEMA public TO rmtctrl_usuario;
GRANT USAGE, SELECT ON ALL SEQUENCES IN SCHEMA public TO rmtctrl_usuario;
REVOKE EXECUTE ON ALL FUNCTIONS IN SCHEMA public FROM PUBLIC;
GRANT EXECUTE ON ALL FUNCTIONS IN SCHEMA public TO rmtctrl_usuario;

ALTER TABLE organizaciones      ENABLE ROW LEVEL SECURITY;
ALTER TABLE miembros            ENABLE ROW LEVEL SECURITY;
ALTER TABLE superadmins         ENABLE ROW LEVEL SECURITY;
ALTER TABLE cajas               ENABLE ROW LEVEL SECURITY;
ALTER TABLE codigos_instalacion ENABLE ROW LEVEL SECURITY;
ALTER TABLE sesiones            ENABLE ROW LEVEL SECURITY;
ALTER TABLE rmtctrl_config      ENABLE ROW LEVEL SECURITY;
ALTER TABLE alertas_config      ENABLE ROW LEVEL SECURITY;
ALTER TABLE peers_tecnicos      ENABLE ROW LEVEL SECURITY;
ALTER TABLE llaves_adb          ENABLE ROW LEVEL SECURITY;

-- Organizaciones: se ven las propias (el superadmin todas); solo el superadmin escribe.
CREATE POLICY ver ON organizaciones FOR SELECT USING (puede_org(id));
CREATE POLICY superadmin ON organizaciones FOR ALL USING (es_superadmin()) WITH CHECK (es_superadmin());

-- Miembros: los de la org los ven; el admin de la org (y el superadmin) los maneja.
CREATE POLICY ver ON miembros FOR SELECT USING (puede_org(org_id));
CREATE POLICY admin_alta ON miembros FOR INSERT WITH CHECK (es_superadmin() OR es_admin_de(org_id));
CREATE POLICY admin_cambio ON miembros FOR UPDATE
    USING (es_superadmin() OR es_admin_de(org_id)) WITH CHECK (es_superadmin() OR es_admin_de(org_id));
CREATE POLICY admin_baja ON miembros FOR DELETE USING (es_superadmin() OR es_admin_de(org_id));

-- Superadmins: cada uno se ve a si mismo; nadie escribe por aca.
CREATE POLICY ver ON superadmins FOR SELECT USING (lower(correo) = correo_actual());

-- Cajas y codigos: los de sus orgs (sin org: solo el superadmin).
CREATE POLICY propias ON cajas FOR ALL USING (puede_org(org_id)) WITH CHECK (puede_org(org_id));
CREATE POLICY propios ON codigos_instalacion FOR ALL USING (puede_org(org_id)) WITH CHECK (puede_org(org_id));

-- Sesiones: las de las cajas que el usuario ve.
CREATE POLICY propias ON sesiones FOR ALL
    USING (EXISTS (SELECT 1 FROM cajas c WHERE c.id = caja_id))
    WITH CHECK (EXISTS (SELECT 1 FROM cajas c WHERE c.id = caja_id));

-- Configuracion: todos los que entraron la leen; solo el superadmin la escribe.
CREATE POLICY leer ON rmtctrl_config FOR SELECT USING (correo_actual() IS NOT NULL);
CREATE POLICY superadmin ON rmtctrl_config FOR ALL USING (es_superadmin()) WITH CHECK (es_superadmin());
CREATE POLICY leer ON alertas_config FOR SELECT USING (correo_actual() IS NOT NULL);
CREATE POLICY superadmin ON alertas_config FOR ALL USING (es_superadmin()) WITH CHECK (es_superadmin());

-- Peer: cada uno el suyo.
CREATE POLICY propio ON peers_tecnicos FOR ALL
    USING (correo = correo_actual()) WITH CHECK (correo = correo_actual());

-- Llaves ADB: las ven los de la org; se agregan con agregar_llave_adb().
CREATE POLICY ver ON llaves_adb FOR SELECT USING (puede_org(org_id));
