using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Stab;

/// <summary>
/// Lo que este PC recuerda del jugador fuera de los ajustes: los avisos ya vistos, las
/// pintas de los invitados, la libreta de nombres, los mapas favoritos, su mejor puesto
/// y con quien jugo hace poco. Todo en perfil.json; cada cambio se guarda al momento.
/// </summary>
public static class PerfilLocal
{
    /// <summary>Alguien con quien se jugo: su cuenta (puede ir vacia) y su nombre.</summary>
    public readonly record struct Reciente(string Id, string Nombre);

    private sealed class Datos
    {
        public bool DespedidaGanoVista { get; set; }
        public bool DespedidaPerdioVista { get; set; }
        public bool AvisoNombreVisto { get; set; }
        public bool AvisoPrivadaVisto { get; set; }
        public bool AvisarSolicitudes { get; set; } = true;
        public int MejorPuesto { get; set; }
        /// <summary>La pinta de cada asiento de invitado.</summary>
        public Dictionary<int, Aspecto> Invitados { get; set; } = new();
        public List<string> Libreta { get; set; } = new();
        public List<string> MapasFavoritos { get; set; } = new();
        public List<Reciente> Recientes { get; set; } = new();
    }

    private static Datos _datos = new();
    private static readonly object _cerrojo = new();

    private static string Archivo => Path.Combine(Instalacion.CarpetaDatos, "perfil.json");

    /// <summary>Aspecto is a struct of fields, so fields go into the file too.</summary>
    private static readonly JsonSerializerOptions Formato = new() { WriteIndented = true, IncludeFields = true };

    public static void Cargar()
    {
        try
        {
            _datos = File.Exists(Archivo)
                ? JsonSerializer.Deserialize<Datos>(File.ReadAllText(Archivo), Formato) ?? new Datos()
                : new Datos();
        }
        catch { _datos = new Datos(); }
    }

    // Los avisos que ya se vieron: una vez marcados no vuelven.
    public static bool DespedidaGanoVista { get => _datos.DespedidaGanoVista; set { _datos.DespedidaGanoVista = value; Guardar(); } }
    public static bool DespedidaPerdioVista { get => _datos.DespedidaPerdioVista; set { _datos.DespedidaPerdioVista = value; Guardar(); } }
    public static bool AvisoNombreVisto { get => _datos.AvisoNombreVisto; set { _datos.AvisoNombreVisto = value; Guardar(); } }
    public static bool AvisoPrivadaVisto { get => _datos.AvisoPrivadaVisto; set { _datos.AvisoPrivadaVisto = value; Guardar(); } }

    /// <summary>Avisar de las solicitudes de amistad; de fabrica, si.</summary>
    public static bool AvisarSolicitudes { get => _datos.AvisarSolicitudes; set { _datos.AvisarSolicitudes = value; Guardar(); } }

    /// <summary>El mejor puesto mundial de la semana que se llego a ver; 0 si ninguno.</summary>
    public static int MejorPuesto { get => _datos.MejorPuesto; set { _datos.MejorPuesto = value; Guardar(); } }

    /// <summary>Hay una pinta guardada para ese asiento.</summary>
    public static bool TieneInvitado(int asiento) => _datos.Invitados.ContainsKey(asiento);

    /// <summary>
    /// La pinta guardada del asiento o, sin ella, la del dueño corrida tantos colores y
    /// cuchillos como el numero del asiento (el 0 es la del dueño tal cual).
    /// </summary>
    public static Aspecto PintaInvitado(int asiento, Aspecto porDefecto)
    {
        if (_datos.Invitados.TryGetValue(asiento, out var pinta)) return pinta;
        int corrida = Math.Max(0, asiento);
        return new Aspecto((porDefecto.Color + corrida) % Paleta.Personajes.Length,
                           (porDefecto.Skin + corrida) % Paleta.Cuchillos.Length, porDefecto.Sombrero);
    }

    public static void GuardarPintaInvitado(int asiento, Aspecto pinta)
    {
        _datos.Invitados[asiento] = pinta;
        Guardar();
    }

    /// <summary>Los nombres guardados para los invitados.</summary>
    public static List<string> Libreta => _datos.Libreta;

    /// <summary>Anota el nombre en la libreta. False si esta en blanco o ya estaba.</summary>
    public static bool GuardarEnLibreta(string nombre)
    {
        nombre = Aspectos.LimpiarNombre(nombre, "");
        if (nombre.Length == 0 || _datos.Libreta.Contains(nombre, StringComparer.OrdinalIgnoreCase)) return false;
        // A new list each time, so a screen holding the old one never sees it change mid-draw.
        _datos.Libreta = [.. _datos.Libreta, nombre];
        Guardar();
        return true;
    }

    public static void BorrarDeLibreta(string nombre)
    {
        _datos.Libreta = _datos.Libreta.Where(n => n != nombre).ToList();
        Guardar();
    }

    public static bool EsMapaFavorito(string nombreMapa) => _datos.MapasFavoritos.Contains(nombreMapa);

    /// <summary>Marca el mapa como favorito, o lo desmarca si ya lo era.</summary>
    public static void AlternarMapaFavorito(string nombreMapa)
    {
        _datos.MapasFavoritos = EsMapaFavorito(nombreMapa)
            ? _datos.MapasFavoritos.Where(m => m != nombreMapa).ToList()
            : [.. _datos.MapasFavoritos, nombreMapa];
        Guardar();
    }

    /// <summary>Con quienes se jugo hace poco.</summary>
    public static List<Reciente> Recientes => _datos.Recientes;

    /// <summary>
    /// Anota a los otros que se sentaron en la partida en red que empieza, con su cuenta (ni los
    /// bots ni quien no tiene cuenta): primero los nuevos, sin repetir a nadie.
    /// </summary>
    public static void AnotarRecientes(ISesion sesion)
    {
        var ids = sesion.IdsCuenta;
        var nuevos = Enumerable.Range(0, ids.Length).Where(i => i != sesion.Yo && ids[i].Length > 0)
            .Select(i => new Reciente(ids[i], sesion.Nombres[i])).ToList();
        if (nuevos.Count == 0) return;
        _datos.Recientes = nuevos.Concat(_datos.Recientes).DistinctBy(r => r.Id.Length > 0 ? r.Id : r.Nombre).ToList();
        Guardar();
    }

    /// <summary>
    /// Pone al dia los nombres de los recientes con los que trae el servidor, por cuenta.
    /// Llega desde otro hilo: la lista se cambia entera, nunca por dentro.
    /// </summary>
    public static void RefrescarRecientes(List<(string Id, string Nombre)> pares)
    {
        var nombres = new Dictionary<string, string>();
        foreach (var (id, nombre) in pares) if (id.Length > 0) nombres[id] = nombre;
        _datos.Recientes = _datos.Recientes
            .Select(r => r.Id.Length > 0 && nombres.TryGetValue(r.Id, out var n) && n.Length > 0 ? r with { Nombre = n } : r)
            .ToList();
        Guardar();
    }

    private static void Guardar()
    {
        // The recent list is saved from a worker thread too, so two writes never overlap.
        lock (_cerrojo)
        {
            try
            {
                Directory.CreateDirectory(Instalacion.CarpetaDatos);
                File.WriteAllText(Archivo, JsonSerializer.Serialize(_datos, Formato));
            }
            catch { /* si no se puede guardar, se queda en memoria */ }
        }
    }
}
