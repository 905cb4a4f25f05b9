using System.Text.Json;

namespace Stab;

/// <summary>
/// El ranking online: la tabla de la semana o la de siempre, general o de un modo, con
/// tu puesto y las filas de las cuentas que pidas. Se le pide a la libreta (la de pruebas
/// en las versiones de prueba), en la carpeta que diga <see cref="Licencia.Raiz"/>.
///
/// Si no hay red o la libreta no contesta, la tabla es null.
/// </summary>
public static class RankingRed
{
    /// Una fila del ranking: la cuenta, sus numeros y su pinta.
    public readonly record struct Fila(string Id, string Nombre, int Puntos, int Partidas, int Victorias, int Combo,
        int AspColor, int AspSkin, int AspSombrero);

    /// Donde quedas tu: el puesto (0 si ninguno) y tus numeros.
    public sealed class Puesto
    {
        public int Lugar { get; init; }
        public int Puntos { get; init; }
        public int Victorias { get; init; }
        public int Partidas { get; init; }
    }

    public sealed class Tabla
    {
        /// <summary>Las filas desde <see cref="Desde"/>, por puntos.</summary>
        public List<Fila> Top { get; init; } = new();
        /// <summary>Las filas de las cuentas pedidas, por puntos.</summary>
        public List<Fila> Amigos { get; init; } = new();
        public int Desde { get; init; }
        /// <summary>Cuantos hay en la tabla entera.</summary>
        public int Total { get; init; }
        /// <summary>Tu puesto, si se pidio y el servidor sabe quien eres.</summary>
        public Puesto? Yo { get; init; }
    }

    /// <summary>La libreta de hoy, en la carpeta de la que se usa.</summary>
    static string Url
    {
        get
        {
            string libreta = Ajustes.LibretaDeHoy;
            return Licencia.Raiz(libreta) + libreta[libreta.LastIndexOf('/')..];
        }
    }

    /// <summary>
    /// Pide la tabla: <paramref name="tabla"/> "semana" o "total", <paramref name="modo"/> -1 para
    /// todos, <paramref name="conYo"/> trae tu puesto, <paramref name="ids"/> las cuentas (separadas
    /// por comas) cuyas filas van en Amigos, y <paramref name="cuantos"/> filas desde <paramref name="desde"/>.
    /// </summary>
    public static async Task<Tabla?> PedirTabla(string tabla, int modo, bool conYo, string ids, int desde, int cuantos)
    {
        // The libreta adds the keys and the session, when there is one, so the server knows who "yo" is.
        if (await new Libreta(Url).Pedir(
                $"a=ranking&tabla={Uri.EscapeDataString(tabla)}&modo={modo}&yo={(conYo ? 1 : 0)}" +
                $"&ids={Uri.EscapeDataString(ids)}&desde={desde}&cuantos={cuantos}") is not { } r)
            return null;
        try
        {
            return new Tabla
            {
                Top = Filas(r, "top"),
                Amigos = Filas(r, "amigos"),
                Desde = r.TryGetProperty("desde", out var d) ? d.GetInt32() : desde,
                Total = r.TryGetProperty("total", out var t) ? t.GetInt32() : 0,
                Yo = r.TryGetProperty("yo", out var yo) && yo.ValueKind == JsonValueKind.Object
                    ? new Puesto
                    {
                        Lugar = Numero(yo, "lugar"),
                        Puntos = Numero(yo, "puntos"),
                        Victorias = Numero(yo, "victorias"),
                        Partidas = Numero(yo, "partidas"),
                    }
                    : null,
            };
        }
        catch { return null; }
    }

    static List<Fila> Filas(JsonElement r, string campo)
    {
        var lista = new List<Fila>();
        if (!r.TryGetProperty(campo, out var l) || l.ValueKind != JsonValueKind.Array) return lista;
        foreach (var f in l.EnumerateArray()) lista.Add(LeerFila(f));
        return lista;
    }

    static Fila LeerFila(JsonElement f) => new(
        f.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "",
        f.TryGetProperty("n", out var n) ? n.GetString() ?? "" : "",
        Numero(f, "pts"), Numero(f, "par"), Numero(f, "vic"), Numero(f, "combo"),
        Numero(f, "c"), Numero(f, "s"), Numero(f, "so"));

    static int Numero(JsonElement e, string campo) =>
        e.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
}
