-- auth.sql: las tablas propias del suplente del panel (no del programa).
-- Usuarios con clave (sal + SHA-256, como la calcula Program.cs) y los tokens
-- emitidos. El rol de las peticiones (rmtctrl_usuario) no tiene acceso a este esquema.
CREATE SCHEMA auth;
REVOKE ALL ON SCHEMA auth FROM PUBLIC;

CREATE TABLE auth.usuarios (
    correo text PRIMARY KEY,          -- en minusculas
    sal    text NOT NULL,
    hash   text NOT NULL              -- hex(sha256(utf8(sal || clave)))
);

CREATE TABLE auth.tokens (
    token  text PRIMARY KEY,
    correo text NOT NULL REFERENCES auth.usuarios(correo) ON DELETE CASCADE,
    tipo   text NOT NULL CHECK (tipo IN ('acceso', 'renovar')),
    expira timestamptz NOT NULL
);

-- Alta de un usuario con su clave (para la semilla).
CREATE FUNCTION auth.alta(p_correo text, p_clave text) RETURNS void LANGUAGE sql AS $$
    INSERT INTO auth.usuarios (correo, sal, hash)
    SELECT lower(p_correo), s, encode(sha256(convert_to(s || p_clave, 'UTF8')), 'hex')
      FROM (SELECT md5(random()::text) AS s) x
$$;
