// =====================================================================
// Program.cs - suplente del panel
// Hace las veces del panel hospedado (auth + REST sobre PostgreSQL) para
// desarrollo y pruebas: /auth/v1/token y lo de /rest/v1 que manda Api.cs,
// al estilo PostgREST, sobre la base que carga panel.sh (src/panel/esquema.sql).
// Cada peticion corre en una transaccion como el usuario del token
// (rol rmtctrl_usuario + rmtctrl.correo), asi aplica el RLS.
// Uso: PanelSuplente [puerto]   (o RMTCTRL_PANEL_PORT; 54321 por defecto)
//      RMTCTRL_PG = cadena de conexion de Npgsql
// =====================================================================
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;

int puerto = args.Length > 0 ? int.Parse(args[0])
    : int.TryParse(Environment.GetEnvironmentVariable("RMTCTRL_PANEL_PORT"), out int pe) ? pe : 54321;
string cadena = Environment.GetEnvironmentVariable("RMTCTRL_PG")
    ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=rmtctrl;Include Error Detail=true";

var panel = new Suplente(NpgsqlDataSource.Create(cadena));
await panel.LeerCatalogo();

var oyente = new HttpListener();
oyente.Prefixes.Add($"http://127.0.0.1:{puerto}/");
oyente.Start();
Console.WriteLine($"Suplente del panel en http://127.0.0.1:{puerto}");
while (true)
{
    var ctx = await oyente.GetContextAsync();
    _ = Task.Run(() => panel.Atender(ctx));
}

/// <summary>Un error que se contesta tal cual: estado HTTP + JSON {message, code, details, hint}.</summary>
class Fallo(int estado, string mensaje, string codigo, string? detalle = null, string? pista = null) : Exception(mensaje)
{
    public int Estado = estado;
    public object Cuerpo = new { message = mensaje, code = codigo, details = detalle, hint = pista };
}

class Suplente(NpgsqlDataSource db)
{
    // Los mensajes salen legibles (comillas y acentos sin \u0022).
    static readonly JsonSerializerOptions Opc = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Filters understand only eq and gt, plus is.null handled below; PostgREST also accepts neq,
    /// lt, gte, like, in and others, which here fail with PGRST100.
    /// </summary>
    static readonly Dictionary<string, string> Operadores = new() { ["eq"] = "=", ["gt"] = ">" };
    static readonly HashSet<string> Reservados = ["select", "order", "limit", "on_conflict"];

    // tabla -> columna -> tipo (format_type); funcion -> argumentos con tipo
    Dictionary<string, Dictionary<string, string>> _tablas = new();
    Dictionary<string, List<(string Nombre, string Tipo)>> _funciones = new();

    public async Task LeerCatalogo()
    {
        await using (var cmd = db.CreateCommand(@"
            SELECT c.relname, a.attname, format_type(a.atttypid, a.atttypmod)
              FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
              JOIN pg_attribute a ON a.attrelid = c.oid
             WHERE n.nspname = 'public' AND c.relkind = 'r' AND a.attnum > 0 AND NOT a.attisdropped"))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
            {
                if (!_tablas.TryGetValue(r.GetString(0), out var cols)) _tablas[r.GetString(0)] = cols = new();
                cols[r.GetString(1)] = r.GetString(2);
            }
        await using (var cmd = db.CreateCommand(@"
            SELECT p.proname, coalesce(p.proargnames, '{}'),
                   array(SELECT format_type(t, NULL) FROM unnest(p.proargtypes::oid[]) t)
              FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace
             WHERE n.nspname = 'public'"))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
            {
                var nombres = r.GetFieldValue<string[]>(1); var tipos = r.GetFieldValue<string[]>(2);
                _funciones[r.GetString(0)] = tipos.Select((t, i) => (i < nombres.Length ? nombres[i] : "", t)).ToList();
            }
    }

    public async Task Atender(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        int estado = 200; string? salida = null;
        var reloj = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            string texto;
            using (var sr = new StreamReader(req.InputStream, Encoding.UTF8)) texto = await sr.ReadToEndAsync();
            string ruta = req.Url!.AbsolutePath;
            if (ruta == "/auth/v1/token" && req.HttpMethod == "POST")
                salida = await Token(req.QueryString["grant_type"], texto);
            else if (ruta.StartsWith("/rest/v1/"))
                (estado, salida) = await Rest(req.HttpMethod, ruta["/rest/v1/".Length..], req.QueryString, texto,
                    req.Headers["Authorization"], req.Headers["Prefer"] ?? "");
            else throw new Fallo(404, "No existe " + ruta, "404");
        }
        catch (Fallo f) { estado = f.Estado; salida = JsonSerializer.Serialize(f.Cuerpo, Opc); }
        catch (PostgresException e)
        {
            estado = e.SqlState switch { "42501" => 403, "23505" or "23503" => 409, _ => 400 };
            salida = JsonSerializer.Serialize(new { message = e.MessageText, code = e.SqlState, details = e.Detail, hint = e.Hint }, Opc);
        }
        catch (Exception e) { estado = 500; salida = JsonSerializer.Serialize(new { message = e.Message, code = "500" }, Opc); }

        Console.WriteLine($"{req.HttpMethod} {req.Url!.PathAndQuery} -> {estado} ({reloj.ElapsedMilliseconds} ms)");
        try
        {
            ctx.Response.StatusCode = estado;
            if (salida != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(salida);
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = b.Length;
                await ctx.Response.OutputStream.WriteAsync(b);
            }
            ctx.Response.Close();
        }
        catch (Exception e) { Console.WriteLine("  (no se pudo contestar: " + e.Message + ")"); }
    }

    // -----------------------------------------------------------------
    // /auth/v1/token?grant_type=password | refresh_token
    // -----------------------------------------------------------------
    async Task<string> Token(string? grant, string texto)
    {
        using var doc = JsonDocument.Parse(texto);
        string Campo(string n) => doc.RootElement.GetProperty(n).GetString()!;
        await using var cn = await db.OpenConnectionAsync();
        string? correo = null;
        if (grant == "password")
        {
            await using var cmd = new NpgsqlCommand("SELECT correo, sal, hash FROM auth.usuarios WHERE correo = lower($1)", cn);
            cmd.Parameters.AddWithValue(Campo("email"));
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                byte[] calc = SHA256.HashData(Encoding.UTF8.GetBytes(r.GetString(1) + Campo("password")));
                if (CryptographicOperations.FixedTimeEquals(calc, Convert.FromHexString(r.GetString(2)))) correo = r.GetString(0);
            }
            if (correo == null) throw new Fallo(400, "Invalid login credentials", "invalid_grant");
        }
        else
        {
            // El refresh token se gasta al usarlo: se borra y se entrega uno nuevo.
            await using var cmd = new NpgsqlCommand(
                "DELETE FROM auth.tokens WHERE token = $1 AND tipo = 'renovar' AND expira > now() RETURNING correo", cn);
            cmd.Parameters.AddWithValue(Campo("refresh_token"));
            correo = (string?)await cmd.ExecuteScalarAsync();
            if (correo == null) throw new Fallo(400, "Invalid Refresh Token: Refresh Token Not Found", "invalid_grant");
        }

        // Access tokens here are random strings stored in auth.tokens and checked by lookup, not
        // signed JWTs as a hosted auth service issues; clients that only send them back as a
        // Bearer header see no difference.
        string acceso = Azar(), renovar = Azar();
        await using (var cmd = new NpgsqlCommand("DELETE FROM auth.tokens WHERE expira < now()", cn))
            await cmd.ExecuteNonQueryAsync();
        await using (var cmd = new NpgsqlCommand(@"
            INSERT INTO auth.tokens (token, correo, tipo, expira) VALUES
                ($1, $3, 'acceso', now() + interval '3600 seconds'), ($2, $3, 'renovar', now() + interval '30 days')", cn))
        {
            cmd.Parameters.AddWithValue(acceso); cmd.Parameters.AddWithValue(renovar); cmd.Parameters.AddWithValue(correo);
            await cmd.ExecuteNonQueryAsync();
        }
        return JsonSerializer.Serialize(new { access_token = acceso, expires_in = 3600, refresh_token = renovar, user = new { email = correo } }, Opc);
    }

    static string Azar() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // -----------------------------------------------------------------
    // /rest/v1/<tabla> y /rest/v1/rpc/<funcion>
    // -----------------------------------------------------------------
    async Task<(int, string?)> Rest(string metodo, string recurso, NameValueCollection consulta,
        string texto, string? autorizacion, string prefer)
    {
        await using var cn = await db.OpenConnectionAsync();
        await using var tx = await cn.BeginTransactionAsync();
        await using (var cmd = new NpgsqlCommand(@"
            SELECT set_config('rmtctrl.correo', correo, true), set_config('role', 'rmtctrl_usuario', true)
              FROM auth.tokens WHERE token = $1 AND tipo = 'acceso' AND expira > now()", cn, tx))
        {
            cmd.Parameters.AddWithValue((autorizacion ?? "").Replace("Bearer ", ""));
            // Any request with a missing, unknown or expired token gets 401 here, whereas
            // PostgREST runs a request with no Authorization header as its anonymous role instead
            // of refusing it.
            if (await cmd.ExecuteScalarAsync() == null) throw new Fallo(401, "JWT expired", "PGRST301");
        }

        var cmdSql = new NpgsqlCommand("", cn, tx);
        string Param(string? valor)
        {
            cmdSql.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Text, Value = (object?)valor ?? DBNull.Value });
            return "$" + cmdSql.Parameters.Count;
        }

        int estado; bool devuelve;
        // Any HTTP method on rpc/ calls the function with arguments taken from a JSON body, and
        // each argument must be a JSON string, since GetString throws on numbers or objects and
        // that gives a 500; PostgREST also takes GET calls with query arguments and typed JSON
        // values.
        if (recurso.StartsWith("rpc/"))
        {
            // POST con los argumentos por nombre en un objeto JSON (textos)
            string fn = recurso[4..];
            using var doc = JsonDocument.Parse(texto);
            var dados = doc.RootElement.EnumerateObject().ToList();
            if (!_funciones.TryGetValue(fn, out var f))
                throw new Fallo(404, $"Could not find the function public.{fn}({string.Join(", ", dados.Select(a => a.Name))}) in the schema cache",
                    "PGRST202", null, "Revisa el nombre de la funcion y de sus argumentos.");
            var partes = dados.Select(a => $"\"{a.Name}\" => CAST({Param(a.Value.GetString())} AS {f.Find(x => x.Nombre == a.Name).Tipo})");
            cmdSql.CommandText = $"SELECT to_json(public.\"{fn}\"({string.Join(", ", partes)}))::text";
            estado = 200; devuelve = true;
        }
        else
        {
            string tabla = recurso;
            if (!_tablas.TryGetValue(tabla, out var cols))
                throw new Fallo(404, $"Could not find the table 'public.{tabla}' in the schema cache", "PGRST205");
            string Col(string c) => cols.ContainsKey(c) ? $"\"{c}\""
                : throw new Fallo(400, $"Could not find the '{c}' column of '{tabla}' in the schema cache", "PGRST204");

            // Filtros: columna=eq.valor, columna=gt.valor, columna=is.null
            var filtros = new List<string>();
            foreach (string k in consulta.AllKeys.OfType<string>().Where(k => !Reservados.Contains(k)))
            {
                string v = consulta[k]!;
                int punto = v.IndexOf('.');
                if (v == "is.null") filtros.Add($"{Col(k)} IS NULL");
                else if (punto > 0 && Operadores.TryGetValue(v[..punto], out var sqlOp)) filtros.Add($"{Col(k)} {sqlOp} CAST({Param(v[(punto + 1)..])} AS {cols[k]})");
                else throw new Fallo(400, $"Operador desconocido en {k}={v}", "PGRST100");
            }
            string donde = filtros.Count > 0 ? " WHERE " + string.Join(" AND ", filtros) : "";

            if (metodo == "GET")
            {
                // select=* o columnas; order=columna[.desc]; limit=n
                string sel = consulta["select"] is { } s && s != "*" ? string.Join(", ", s.Split(',').Select(Col)) : "*";
                string orden = consulta["order"] is { } o ? " ORDER BY " + (o.EndsWith(".desc") ? Col(o[..^5]) + " DESC" : Col(o)) : "";
                string limite = consulta["limit"] is { } l ? " LIMIT " + int.Parse(l) : "";
                cmdSql.CommandText = $"SELECT coalesce(json_agg(x), '[]')::text FROM (SELECT {sel} FROM public.\"{tabla}\"{donde}{orden}{limite}) x";
                estado = 200; devuelve = true;
            }
            else
            {
                // POST y PATCH traen una fila: un objeto JSON con las columnas a escribir.
                var nombres = new List<string>(); string lista = "", fila = "";
                if (metodo is "POST" or "PATCH")
                {
                    using var doc = JsonDocument.Parse(texto);
                    nombres = doc.RootElement.EnumerateObject().Select(p => p.Name).ToList();
                    lista = string.Join(", ", nombres.Select(Col));
                    fila = $"SELECT {lista} FROM json_populate_record(NULL::public.\"{tabla}\", CAST({Param(texto)} AS json))";
                }
                string dml = metodo switch
                {
                    // on_conflict=columna va con Prefer: resolution=merge-duplicates: si ya existe, se actualiza
                    "POST" => $"INSERT INTO public.\"{tabla}\" ({lista}) {fila}" + (consulta["on_conflict"] is { } clave
                        ? $" ON CONFLICT ({Col(clave)}) DO UPDATE SET " + string.Join(", ", nombres.Where(n => n != clave).Select(n => $"{Col(n)} = EXCLUDED.{Col(n)}"))
                        : ""),
                    "PATCH" => $"UPDATE public.\"{tabla}\" SET ({lista}) = ({fila}){donde}",
                    "DELETE" => $"DELETE FROM public.\"{tabla}\"{donde}",
                    _ => throw new Fallo(405, "Metodo no soportado: " + metodo, "PGRST117")
                };
                // Prefer: return=representation devuelve las filas tocadas; return=minimal, nada.
                devuelve = prefer.Contains("return=representation");
                cmdSql.CommandText = devuelve ? $"WITH r AS ({dml} RETURNING *) SELECT coalesce(json_agg(r), '[]')::text FROM r" : dml;
                estado = metodo == "POST" ? 201 : devuelve ? 200 : 204;
            }
        }

        string? salida;
        await using (cmdSql)
        {
            if (devuelve) salida = (string?)await cmdSql.ExecuteScalarAsync() ?? "null";
            else { await cmdSql.ExecuteNonQueryAsync(); salida = null; }
        }
        await tx.CommitAsync();
        return (estado, salida);
    }
}
