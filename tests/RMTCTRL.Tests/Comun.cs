using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Las pruebas comparten el estado estatico del programa (Api, Config): una a la vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElvaVex
{
    // Lo que comparten las pruebas: el panel de pruebas y las ventanas en su propio hilo.
    internal static class Comun
    {
        // El panel sustituto que arranca .ci/run (stubs/panel).
        public static string Panel { get { return Environment.GetEnvironmentVariable("RMTCTRL_PANEL") ?? "http://127.0.0.1:54321"; } }

        public static void Entrar(string correo, string clave)
        {
            Config.Panel = Panel;
            Api.Entrar(correo, clave);
            Api.CargarContexto();
        }

        // Un campo privado de una ventana, y un metodo privado llamado como lo llama ella misma.
        public static T Campo<T>(object o, string nombre)
        {
            return (T)o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Llamar(object o, string metodo, params object[] args)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public))
                    if (m.Name == metodo && m.GetParameters().Length == args.Length) return m.Invoke(o, args);
            throw new MissingMethodException(metodo);
        }

        // Todos los controles dentro de uno, a cualquier profundidad.
        public static IEnumerable<Control> Todos(Control c)
        {
            foreach (Control h in c.Controls)
            {
                yield return h;
                foreach (Control n in Todos(h)) yield return n;
            }
        }

        // Corre una ventana en un hilo STA con su bucle de mensajes; 'prueba' se ejecuta ya mostrada.
        public static void EnVentana(Func<Form> crear, Action<Form> prueba)
        {
            Exception falla = null;
            var hilo = new Thread(() =>
            {
                try
                {
                    using (Form f = crear())
                    {
                        f.Shown += (s, e) =>
                        {
                            try { Application.DoEvents(); prueba(f); }
                            catch (Exception ex) { falla = ex; }
                            finally { f.Close(); }
                        };
                        Application.Run(f);
                    }
                }
                catch (Exception ex) { falla = ex; }
            });
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            if (!hilo.Join(60000)) throw new TimeoutException("la ventana no termino");
            if (falla != null) throw new Exception("falla en la ventana", falla);
        }
    }
}
