using System.Numerics;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Stab;

/// La Pantalla "CRT": el juego con el look de un televisor viejo. Recompone la imagen a
/// pantalla completa con el color desfasado, la curva, las lineas de barrido, los bordes
/// oscuros y la rayita que baja.
public static class FiltroCrt
{
  // LOS AJUSTES — 0 al 10, puestos por el jugador. SCAN y VIÑETA son los remates que más hacen
  // por parecerse a un televisor de verdad; la Curvatura queda apagada de fábrica — el CRT
  // clásico no dobla los bordes. Y aparte, la RAYITA: la banda horizontal que baja de vez en
  // cuando, con su control propio.
  /// Si el filtro está prendido.
  public static bool Activo;
  /// <summary>
  /// Each setting is meant to run from 0 to 10, and the shader's multipliers assume that range. For
  /// example, Vineta 10 darkens the far corners by 0.30*2 = 60%. Values above 10 are not clamped
  /// here.
  /// </summary>
  public static int Scan = 7, Curva = 0, Vineta = 5, Desfase = 1, Rayita = 0;

  /// Vuelve los controles a los valores de fábrica.
  public static void DeFabrica()
  { Scan = 7; Curva = 0; Vineta = 5; Desfase = 1; Rayita = 0; }

  /// ESTADO INTERNO: el “SHADER” compilado — la receta de Raylib_cs que se arma del GLSL.
  private static Shader _shader;
  /// ESTADO INTERNO: si el shader ya se cargó.
  private static bool _cargado;
  /// ESTADO INTERNO: EL NÚMERO DE CADA CAJÓN EN EL SHADER (llevar el número es más sano que
  /// cazarlo por nombre frame tras frame). Un campo por cada interruptor.
  private static int _locRes, _locScan, _locCurva, _locVineta, _locDesfase, _locRayita, _locTiempo;

  /// ESTADO INTERNO: el decorado mismo — una receta de pintar que va a la tarjeta gráfica.
  /// Los ajustes le llegan cada cuadro como uniformes: no se escribe un shader aparte por look.
  private const string Codigo = @"#version 330
in vec2 fragTexCoord;
in vec4 fragColor;
uniform sampler2D texture0;
uniform vec2 resolucion;
uniform float scan;
uniform float curva;
uniform float vineta;
uniform float desfase;
uniform float rayita;
uniform float tiempo;
out vec4 finalColor;

void main()
{
    // La curvatura del tubo: los bordes se doblan hacia afuera; lo que cae fuera es negro.
    vec2 c = fragTexCoord * 2.0 - 1.0;
    vec2 doblada = c * (1.0 + curva * 0.045 * dot(c, c));
    vec2 uv = (doblada + 1.0) * 0.5;
    if (uv.x < 0.0 || uv.x > 1.0 || uv.y < 0.0 || uv.y > 1.0)
    {
        finalColor = vec4(0.0, 0.0, 0.0, 1.0);
        return;
    }

    // El color desfasado: el canal rojo un pelo a la derecha, el azul a la izquierda.
    // Medido contra el lienzo logico (1280), no contra la resolucion real: el efecto se ve
    // IGUAL en cualquier tamaño de ventana.
    float ab = desfase * 0.35 / 1280.0;
    vec3 col;
    col.r = texture(texture0, uv + vec2(ab, 0.0)).r;
    col.g = texture(texture0, uv).g;
    col.b = texture(texture0, uv - vec2(ab, 0.0)).b;

    // Las lineas de barrido: 360 lineas de tubo (las del lienzo de 720), tambien fijas
    // contra el lienzo logico — a resolucion nativa las lineas de 1 pixel fisico eran
    // invisibles, y el grosor del look aprobado es este.
    float linea = 0.5 + 0.5 * sin(uv.y * 720.0 * 3.14159265);
    col *= 1.0 - scan * 0.45 * (1.0 - linea);
    col *= 1.0 + scan * 0.12;   // compensa el brillo que se comen las lineas

    // La viñeta: las esquinas mas apagadas, como un tubo de verdad.
    col *= 1.0 - vineta * 0.30 * dot(c, c);

    // La RAYITA: la banda oscura que baja por la pantalla, el corte clasico de las teles
    // viejas. Da una vuelta cada ~8 segundos; una campana angosta para que tenga cuerpo
    // en el medio y bordes suaves.
    float pos = fract(tiempo * 0.125);
    float d = uv.y - pos;
    float franja = exp(-d * d * 3200.0);
    col *= 1.0 - rayita * 0.42 * franja;

    finalColor = vec4(col, 1.0);
}";

  /// Carga el shader la primera vez, le pasa los ajustes de este cuadro y empieza a pintar con él.
  /// <param name='ancho'>Ancho del tubo en pixeles.</param>
  /// <param name='alto'>Alto del tubo en pixeles.</param>
  public static void Comenzar(float ancho, float alto)
  {
    // The shader is compiled on the first call rather than at startup, because Raylib needs an
    // open window and GL context to load it. Its uniform locations are cached once here instead of
    // being looked up every frame.
    if (!_cargado)
    {
      // A null vertex source makes Raylib use its default vertex shader. Only the fragment stage
      // is custom, and it relies on the default's fragTexCoord output.
      _shader = LoadShaderFromMemory(null, Codigo);
      _locRes = GetShaderLocation(_shader, "resolucion");
      _locScan = GetShaderLocation(_shader, "scan");
      _locCurva = GetShaderLocation(_shader, "curva");
      _locVineta = GetShaderLocation(_shader, "vineta");
      _locDesfase = GetShaderLocation(_shader, "desfase");
      _locRayita = GetShaderLocation(_shader, "rayita");
      _locTiempo = GetShaderLocation(_shader, "tiempo");
      _cargado = true;
    }
    SetShaderValue(_shader, _locRes, new Vector2(ancho, alto), ShaderUniformDataType.Vec2);
    // Settings from 0 to 10 become 0.0 to 1.0. At the default Scan of 7, the dark lines lose
    // 0.7*0.45 = 31.5% and the whole image is lifted by 0.7*0.12 = 8.4%.
    SetShaderValue(_shader, _locScan, Scan / 10f, ShaderUniformDataType.Float);
    SetShaderValue(_shader, _locCurva, Curva / 10f, ShaderUniformDataType.Float);
    SetShaderValue(_shader, _locVineta, Vineta / 10f, ShaderUniformDataType.Float);
    // Desfase is passed in raw, not divided by 10. The shader scales it by 0.35/1280, so a setting
    // of 10 shifts red and blue by 3.5/1280 of the width, about 3.5 canvas pixels. A setting of 0
    // turns the colour offset off completely.
    SetShaderValue(_shader, _locDesfase, (float)Desfase, ShaderUniformDataType.Float);
    SetShaderValue(_shader, _locRayita, Rayita / 10f, ShaderUniformDataType.Float);
    // This is time in seconds since the window opened. The shader takes fract(tiempo*0.125), so
    // the band moves from top to bottom once every 8 seconds, and it stays invisible while Rayita
    // is 0.
    SetShaderValue(_shader, _locTiempo, (float)GetTime(), ShaderUniformDataType.Float);
    // This leaves shader mode open, so the caller must draw the screen texture and then call
    // EndShaderMode itself.
    BeginShaderMode(_shader);
  }
}
