// =====================================================================
// Program.cs - suplente del panel
// Hace las veces del panel hospedado (auth + REST sobre PostgreSQL) para
// desarrollo y pruebas: /auth/v1/token y un subconjunto de /rest/v1 al estilo
// PostgREST, sobre la base que carga panel.sh (src/panel/esquema.sql).
// Cada peticion corre en una transaccion como el usuario del token
// (SET LOCAL ROLE rmtctrl_usuario + rmtctrl.correo), asi aplica el RLS.
// Uso: PanelSuplente [puerto]   (o RMTCTRL_PANEL_PORT; 54321 por defecto)
//      RMTCTRL_PG = cadena de conexion de Npgsql
// =====================================================================
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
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

/// <summary>Un error que se contesta tal cual: estado HTTP + JSON {message, code, ...}.</summary>
class Fallo(int estado, string mensaje, string codigo, string? detalle = null, string? pista = null) : Exception(mensaje)
{
    public int Estado = estado;
    public object Cuerpo = new { message = mensaje, code = codigo, details = detalle, hint = pista };
}

class Suplente(NpgsqlDataSource db)
{
    // Los mensajes salen legibles (comillas y acentos sin \u0022).
    static readonly JsonSerializerOptions Opc = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly Regex Nombre = new("^[a-z_][a-z0-9_]*$");
    static readonly Dictionary<string, string> Operadores = new()
        { ["eq"] = "=", ["neq"] = "<>", ["gt"] = ">", ["gte"] = ">=", ["lt"] = "<", ["lte"] = "<=" };
    static readonly HashSet<string> Reservados = ["select", "order", "limit", "on_conflict", "columns"];

    // tabla -> columna -> tipo (format_type); funcion -> (argumentos con tipo, obligatorios)
    Dictionary<string, Dictionary<string, string>> _tablas = new();
    Dictionary<string, (List<(string Nombre, string Tipo)> Args, int Obligatorios)> _funciones = new();

    public async Task LeerCatalogo()
    {
        await using (var cmd = db.CreateCommand(@"
            SELECT c.relname, a.attname, format_type(a.atttypid, a.atttypmod)
              FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
              JOIN pg_attribute a ON a.attrelid = c.oid
             WHERE n.nspname = 'public' AND c.relkind IN ('r', 'v') AND a.attnum > 0 AND NOT a.attisdropped
             ORDER BY c.relname, a.attnum"))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
            {
                if (!_tablas.TryGetValue(r.GetString(0), out var cols)) _tablas[r.GetString(0)] = cols = new();
                cols[r.GetString(1)] = r.GetString(2);
            }
        await using (var cmd = db.CreateCommand(@"
            SELECT p.proname, coalesce(p.proargnames, '{}'),
                   array(SELECT format_type(t, NULL) FROM unnest(p.proargtypes::oid[]) t), p.pronargs - p.pronargdefaults
              FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace
             WHERE n.nspname = 'public' AND p.prokind = 'f' AND p.prorettype <> 'trigger'::regtype"))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
            {
                var nombres = r.GetFieldValue<string[]>(1); var tipos = r.GetFieldValue<string[]>(2);
                _funciones[r.GetString(0)] = (tipos.Select((t, i) => (i < nombres.Length ? nombres[i] : "", t)).ToList(), r.GetInt32(3));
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
            var consulta = Consulta(req.Url.Query);
            if (ruta == "/auth/v1/token" && req.HttpMethod == "POST")
                salida = await Token(consulta.FirstOrDefault(kv => kv.Key == "grant_type").Value ?? "", texto);
            else if (ruta.StartsWith("/rest/v1/"))
                (estado, salida) = await Rest(req.HttpMethod, ruta["/rest/v1/".Length..], consulta, texto,
                    req.Headers["Authorization"], req.Headers["Prefer"] ?? "");
            else if (ruta == "/")
                salida = "{\"panel\":\"suplente\"}";
            else throw new Fallo(404, "No existe " + ruta, "404");
        }
        catch (Fallo f) { estado = f.Estado; salida = JsonSerializer.Serialize(f.Cuerpo, Opc); }
        catch (PostgresException e)
        {
            estado = e.SqlState switch
            {
                "42501" => 403,
                "23505" or "23503" => 409,
                _ when e.SqlState.StartsWith("08") || e.SqlState.StartsWith("53") || e.SqlState.StartsWith("57") => 503,
                _ when e.SqlState.StartsWith("XX") || e.SqlState.StartsWith("58") => 500,
                _ => 400
            };
            salida = JsonSerializer.Serialize(new { message = e.MessageText, code = e.SqlState, details = e.Detail, hint = e.Hint }, Opc);
        }
        catch (JsonException e) { estado = 400; salida = JsonSerializer.Serialize(new { message = "JSON invalido: " + e.Message, code = "PGRST102" }, Opc); }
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

    static List<KeyValuePair<string, string>> Consulta(string q) =>
        q.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p =>
        {
            int i = p.IndexOf('=');
            return i < 0 ? new KeyValuePair<string, string>(Uri.UnescapeDataString(p), "")
                : new(Uri.UnescapeDataString(p[..i]), Uri.UnescapeDataString(p[(i + 1)..]));
        }).ToList();

    // -----------------------------------------------------------------
    // /auth/v1/token
    // -----------------------------------------------------------------
    async Task<string> Token(string grant, string texto)
    {
        using var doc = JsonDocument.Parse(texto.Length == 0 ? "{}" : texto);
        string Campo(string n) => doc.RootElement.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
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
            if (correo == null) throw FalloAuth("invalid_grant", "Invalid login credentials");
        }
        else if (grant == "refresh_token")
        {
            // El refresh token se gasta al usarlo: se borra y se entrega uno nuevo.
            await using var cmd = new NpgsqlCommand(
                "DELETE FROM auth.tokens WHERE token = $1 AND tipo = 'renovar' AND expira > now() RETURNING correo", cn);
            cmd.Parameters.AddWithValue(Campo("refresh_token"));
            correo = (string?)await cmd.ExecuteScalarAsync();
            if (correo == null) throw FalloAuth("invalid_grant", "Invalid Refresh Token: Refresh Token Not Found");
        }
        else throw FalloAuth("unsupported_grant_type", "grant_type debe ser password o refresh_token");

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
        return JsonSerializer.Serialize(new
        {
            access_token = acceso, token_type = "bearer", expires_in = 3600,
            expires_at = DateTimeOffset.UtcNow.AddSeconds(3600).ToUnixTimeSeconds(),
            refresh_token = renovar, user = new { email = correo }
        }, Opc);
    }

    static Fallo FalloAuth(string error, string texto) => new(400, texto, error) { Cuerpo = new { error, error_description = texto, message = texto } };
    static string Azar() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // -----------------------------------------------------------------
    // /rest/v1/<tabla> y /rest/v1/rpc/<funcion>
    // -----------------------------------------------------------------
    async Task<(int, string?)> Rest(string metodo, string recurso, List<KeyValuePair<string, string>> consulta,
        string texto, string? autorizacion, string prefer)
    {
        if (autorizacion == null || !autorizacion.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            throw new Fallo(401, "Falta el token (Authorization: Bearer ...)", "PGRST301");
        var prefs = prefer.Split(',').Select(s => s.Trim()).ToHashSet();

        await using var cn = await db.OpenConnectionAsync();
        await using var tx = await cn.BeginTransactionAsync();
        string? correo;
        await using (var cmd = new NpgsqlCommand(
            "SELECT correo FROM auth.tokens WHERE token = $1 AND tipo = 'acceso' AND expira > now()", cn, tx))
        {
            cmd.Parameters.AddWithValue(autorizacion[7..].Trim());
            correo = (string?)await cmd.ExecuteScalarAsync();
        }
        if (correo == null) throw new Fallo(401, "JWT expired", "PGRST301");
        await using (var cmd = new NpgsqlCommand(
            "SELECT set_config('rmtctrl.correo', $1, true)", cn, tx))
        {
            cmd.Parameters.AddWithValue(correo);
            await cmd.ExecuteNonQueryAsync();
        }
        await using (var cmd = new NpgsqlCommand("SET LOCAL ROLE rmtctrl_usuario", cn, tx))
            await cmd.ExecuteNonQueryAsync();

        var cmdSql = new NpgsqlCommand("", cn, tx);
        string Param(string? valor)
        {
            cmdSql.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Text, Value = (object?)valor ?? DBNull.Value });
            return "$" + cmdSql.Parameters.Count;
        }

        int estado; bool devuelve;
        if (recurso.StartsWith("rpc/"))
        {
            string fn = recurso[4..];
            if (metodo != "POST") throw new Fallo(405, "Solo POST para rpc", "PGRST117");
            using var doc = JsonDocument.Parse(texto.Trim().Length == 0 ? "{}" : texto);
            var dados = doc.RootElement.ValueKind == JsonValueKind.Object
                ? doc.RootElement.EnumerateObject().ToList() : throw new Fallo(400, "Los argumentos van en un objeto JSON", "PGRST102");
            if (!Nombre.IsMatch(fn) || !_funciones.TryGetValue(fn, out var f)
                || dados.Any(a => !f.Args.Exists(x => x.Nombre == a.Name))
                || f.Args.Take(f.Obligatorios).Any(x => !dados.Exists(a => a.Name == x.Nombre)))
                throw new Fallo(404, $"Could not find the function public.{fn}({string.Join(", ", dados.Select(a => a.Name))}) in the schema cache",
                    "PGRST202", null, "Revisa el nombre de la funcion y de sus argumentos.");
            var partes = dados.Select(a =>
            {
                string tipo = f.Args.Find(x => x.Nombre == a.Name).Tipo;
                string? v = a.Value.ValueKind switch
                {
                    JsonValueKind.Null => null,
                    JsonValueKind.String => a.Value.GetString(),
                    _ => a.Value.GetRawText()
                };
                return $"\"{a.Name}\" => CAST({Param(v)} AS {tipo})";
            });
            cmdSql.CommandText = $"SELECT to_json(public.\"{fn}\"({string.Join(", ", partes)}))::text";
            estado = 200; devuelve = true;
        }
        else
        {
            string tabla = recurso;
            if (!Nombre.IsMatch(tabla) || !_tablas.TryGetValue(tabla, out var cols))
                throw new Fallo(404, $"Could not find the table 'public.{tabla}' in the schema cache", "PGRST205");
            string Col(string c) => Nombre.IsMatch(c) && cols.ContainsKey(c) ? $"\"{c}\""
                : throw new Fallo(400, $"Could not find the '{c}' column of '{tabla}' in the schema cache", "PGRST204");

            // Filtros
            var filtros = new List<string>();
            foreach (var (k, v) in consulta.Where(kv => !Reservados.Contains(kv.Key)))
            {
                int punto = v.IndexOf('.');
                string op = punto < 0 ? v : v[..punto], val = punto < 0 ? "" : v[(punto + 1)..];
                if (op == "is" && val == "null") filtros.Add($"{Col(k)} IS NULL");
                else if (op == "is" && val == "not_null") filtros.Add($"{Col(k)} IS NOT NULL");
                else if (Operadores.TryGetValue(op, out var sqlOp)) filtros.Add($"{Col(k)} {sqlOp} CAST({Param(val)} AS {cols[k]})");
                else throw new Fallo(400, $"Operador desconocido en {k}={v}", "PGRST100");
            }
            string donde = filtros.Count > 0 ? " WHERE " + string.Join(" AND ", filtros) : "";
            string sel = consulta.FirstOrDefault(kv => kv.Key == "select").Value is { Length: > 0 } s && s != "*"
                ? string.Join(", ", s.Split(',').Select(c => Col(c.Trim()))) : "*";
            string Envolver(string dml) => $"WITH r AS ({dml} RETURNING *) SELECT coalesce(json_agg(x), '[]'::json)::text FROM (SELECT {sel} FROM r) x";

            switch (metodo)
            {
                case "GET":
                {
                    string orden = "";
                    if (consulta.FirstOrDefault(kv => kv.Key == "order").Value is { Length: > 0 } o)
                        orden = " ORDER BY " + string.Join(", ", o.Split(',').Select(item =>
                        {
                            var p = item.Trim().Split('.');
                            return Col(p[0]) + string.Concat(p.Skip(1).Select(m => m switch
                            {
                                "asc" => " ASC", "desc" => " DESC", "nullsfirst" => " NULLS FIRST", "nullslast" => " NULLS LAST",
                                _ => throw new Fallo(400, "Orden desconocido: " + item, "PGRST100")
                            }));
                        }));
                    string limite = "";
                    if (consulta.FirstOrDefault(kv => kv.Key == "limit").Value is { Length: > 0 } l)
                        limite = int.TryParse(l, out int n) && n >= 0 ? " LIMIT " + n : throw new Fallo(400, "limit invalido", "PGRST100");
                    cmdSql.CommandText = $"SELECT coalesce(json_agg(x), '[]'::json)::text FROM (SELECT {sel} FROM public.\"{tabla}\"{donde}{orden}{limite}) x";
                    estado = 200; devuelve = true;
                    break;
                }
                case "POST":
                {
                    using var doc = JsonDocument.Parse(texto);
                    var filas = doc.RootElement.ValueKind switch
                    {
                        JsonValueKind.Object => [doc.RootElement],
                        JsonValueKind.Array => doc.RootElement.EnumerateArray().ToList(),
                        _ => throw new Fallo(400, "El cuerpo debe ser un objeto o una lista JSON", "PGRST102")
                    };
                    if (filas.Any(f => f.ValueKind != JsonValueKind.Object)) throw new Fallo(400, "Cada fila debe ser un objeto JSON", "PGRST102");
                    var nombres = filas.SelectMany(f => f.EnumerateObject().Select(p => p.Name)).Distinct().ToList();
                    var lista = string.Join(", ", nombres.Select(Col));
                    string dml = nombres.Count == 0
                        ? $"INSERT INTO public.\"{tabla}\" DEFAULT VALUES"
                        : $"INSERT INTO public.\"{tabla}\" ({lista}) SELECT {lista} FROM json_populate_recordset(NULL::public.\"{tabla}\", CAST({Param(texto.TrimStart().StartsWith("[") ? texto : "[" + texto + "]")} AS json))";
                    string conflicto = consulta.FirstOrDefault(kv => kv.Key == "on_conflict").Value ?? "";
                    if (conflicto.Length > 0 && prefs.Contains("resolution=merge-duplicates"))
                    {
                        var claves = conflicto.Split(',').Select(c => c.Trim()).ToList();
                        var resto = nombres.Where(n => !claves.Contains(n)).ToList();
                        dml += $" ON CONFLICT ({string.Join(", ", claves.Select(Col))}) DO "
                             + (resto.Count == 0 ? "NOTHING" : "UPDATE SET " + string.Join(", ", resto.Select(n => $"{Col(n)} = EXCLUDED.{Col(n)}")));
                    }
                    devuelve = prefs.Contains("return=representation");
                    cmdSql.CommandText = devuelve ? Envolver(dml) : dml;
                    estado = 201;
                    break;
                }
                case "PATCH":
                {
                    using var doc = JsonDocument.Parse(texto);
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new Fallo(400, "El cuerpo debe ser un objeto JSON", "PGRST102");
                    var nombres = doc.RootElement.EnumerateObject().Select(p => p.Name).ToList();
                    if (nombres.Count == 0) throw new Fallo(400, "Nada que cambiar", "PGRST102");
                    if (filtros.Count == 0) throw new Fallo(400, "PATCH sin filtro: se niega a cambiar toda la tabla", "21000");
                    string p = Param(texto);
                    string dml = $"UPDATE public.\"{tabla}\" SET " + string.Join(", ", nombres.Select(n =>
                        $"{Col(n)} = (SELECT {Col(n)} FROM json_populate_record(NULL::public.\"{tabla}\", CAST({p} AS json)))")) + donde;
                    devuelve = prefs.Contains("return=representation");
                    cmdSql.CommandText = devuelve ? Envolver(dml) : dml;
                    estado = devuelve ? 200 : 204;
                    break;
                }
                case "DELETE":
                {
                    if (filtros.Count == 0) throw new Fallo(400, "DELETE sin filtro: se niega a borrar toda la tabla", "21000");
                    string dml = $"DELETE FROM public.\"{tabla}\"{donde}";
                    devuelve = prefs.Contains("return=representation");
                    cmdSql.CommandText = devuelve ? Envolver(dml) : dml;
                    estado = devuelve ? 200 : 204;
                    break;
                }
                default: throw new Fallo(405, "Metodo no soportado: " + metodo, "PGRST117");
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
