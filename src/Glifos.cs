using System;
using System.Numerics;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Stab;

/// In-game button prompts: the same few keys/buttons (A, B, LB, RB, LT, RT, SEL, START).
/// On the keyboard it draws the key that does the same; with a PlayStation or Xbox
/// controller it draws the right button (cross, circle, square, triangle / A, B, X, Y…).
public static class Glifos
{
  /// <summary>
  /// This is the side of a square icon and the row height that every prompt is laid out against.
  /// </summary>
  private const int Lado = 26;

  /// La letra que el MANDO usa para este botón → la TECLA del teclado que hace lo mismo.
  private static string Tecla(string letraMando) => letraMando switch
  {
    "A"     => "ENTER",
    "B"     => "ESC",
    "LB"    => "F",
    "RB"    => "R",
    "LT"    => "TAB",
    "RT"    => "O",
    "SEL"   => "M",
    "START" => "K",
    _       => letraMando,     // UD, DER, MOV: la letra ya es la tecla
  };

  private static bool EsGatillo(string s) =>
    s == "LB" || s == "RB" || s == "LT" || s == "RT" || s == "SEL" || s == "START";

  /// Nombre del botón como lo pondría su fabricante: L1 en vez de LB en un PlayStation,
  /// MENU u OPTIONS en vez de START, etc.
  private static string NombreGatillo(string s, Dispositivos.TipoControl tipo) => s switch
  {
    "SEL"   => tipo == Dispositivos.TipoControl.PlayStation ? "CREATE"  : "VIEW",
    "START" => tipo == Dispositivos.TipoControl.PlayStation ? "OPTIONS" : "MENU",
    "LB"    => tipo == Dispositivos.TipoControl.PlayStation ? "L1" : "LB",
    "RB"    => tipo == Dispositivos.TipoControl.PlayStation ? "R1" : "RB",
    "LT"    => tipo == Dispositivos.TipoControl.PlayStation ? "L2" : "LT",
    _       => tipo == Dispositivos.TipoControl.PlayStation ? "R2" : s,
  };

  private static bool EsDireccion(string s) => s == "UD" || s == "DER" || s == "MOV";

  /// Width of the icon/label.
  public static float Ancho(string letraMando, Dispositivos.TipoControl tipo)
  {
    // Arrow icons are always one Lado square wide, whatever the family.
    if (EsDireccion(letraMando)) return Lado;                         // todas llevan su tecla
    if (tipo == Dispositivos.TipoControl.Teclado)                     // la tecla que apretaría
      return Math.Max(Lado, Texto.Medir(Tecla(letraMando), 12) + 14);
    if (EsGatillo(letraMando))                                        // caja con el nombre grande
      return Texto.Medir(NombreGatillo(letraMando, tipo), 12) + 16;
    return Lado;                                                      // A / B: el dibujo arriba
  }

  /// Draws the icon/label. x,y = top-left of the icon. `sobreClaro` = true if
  /// the text goes on a light background.
  public static void Dibujar(float x, float y, string letraMando, Dispositivos.TipoControl tipo, bool sobreClaro = false)
  {
    if (EsDireccion(letraMando)) { Direccion(x, y, letraMando, sobreClaro); return; }
    // Direction keys are checked first because they look the same on every family. On a
    // controller, shoulder and menu buttons then take the named box before the switch below. On
    // the keyboard they fall through to an ordinary key.
    if (tipo != Dispositivos.TipoControl.Teclado && EsGatillo(letraMando))
    { Gatillo(x, y, NombreGatillo(letraMando, tipo), sobreClaro); return; } // en teclado el gatillo cae a la caja de siempre
    switch (tipo)
    {
      case Dispositivos.TipoControl.Teclado:     Teclado(x, y, letraMando, sobreClaro); break;
      case Dispositivos.TipoControl.Xbox:        Xbox(x, y, letraMando, sobreClaro); break;
      // Every non-keyboard family that is not Xbox, including any type added later, is drawn with
      // PlayStation symbols.
      default:                                   PlayStation(x, y, letraMando, sobreClaro); break;
    }
  }

  /// Obliga a mostrar las indicaciones aunque mande el mouse.
  public static bool Forzados;

  /// Apaga las indicaciones de `Atajo`.
  public static bool Mudos;

  /// Las indicaciones desaparecen cuando manda el mouse, salvo que estén forzadas.
  public static bool Escondidos => Ui.MandaElMouse && !Forzados;

  /// La familia de teclas impuesta a mano; `null` = la del dispositivo detectado.
  public static Dispositivos.TipoControl? TipoForzado;
  /// La familia con la que se dibujan los atajos: la forzada o, si no hay, la detectada.
  public static Dispositivos.TipoControl Familia => TipoForzado ?? Dispositivos.Tipo();
  /// La tecla de una ventana del juego, en la familia del jugador. Nada si están mudos o escondidos.
  public static void Atajo(float x, float y, string boton, bool sobreClaro = false) { if (!Mudos && !Escondidos) Dibujar(x, y, boton, Familia, sobreClaro); }
  /// El ancho que `Atajo` va a ocupar. Cero si no se ve.
  public static float AnchoAtajo(string boton) => !Mudos && !Escondidos ? Ancho(boton, Familia) : 0;

  /// A qué familia le piden el traje — el mando detectado si se juega con control, el teclado si no.
  public static Dispositivos.TipoControl FamiliaDeJuego(bool conControl) =>
    conControl ? Dispositivos.Tipo() : Dispositivos.TipoControl.Teclado;

  /// <summary>
  /// BotonPad names are turned into the same strings that Ancho and Dibujar switch on. Only Start
  /// and Select are spelled differently, and every other name passes through unchanged.
  /// </summary>
  private static string ClavePad(BotonPad b) =>
    b switch { BotonPad.Start => "START", BotonPad.Select => "SEL", _ => b.ToString() };

  /// El ancho del traje de una ACCIÓN en una familia — la tecla o el botón que toque.
  public static float AnchoDeAccion(Accion a, Dispositivos.TipoControl tipo)
  {
    if (tipo == Dispositivos.TipoControl.Teclado)
      return Math.Max(Lado, Texto.Medir(Atajos.NombreTecla(Atajos.Tecla[(int)a]), 12) + 14);
    return Ancho(ClavePad(Atajos.Pad[(int)a]), tipo);
  }

  /// El pictograma de una acción — la TECLA en su caja o el botón del mando.
  public static void DeAccion(float x, float y, Accion a, Dispositivos.TipoControl tipo, bool sobreClaro = false)
  {
    if (tipo == Dispositivos.TipoControl.Teclado)
      TeclaLiteral(x, y, Atajos.NombreTecla(Atajos.Tecla[(int)a]), sobreClaro);
    else
      Dibujar(x, y, ClavePad(Atajos.Pad[(int)a]), tipo, sobreClaro);
  }

  /// Las cuatro acciones de caminar, en el orden en que se dibujan lado a lado en el teclado.
  /// En un mando sale el dibujo de las cuatro flechas.
  private static readonly Accion[] Caminar = [Accion.Arriba, Accion.Izquierda, Accion.Abajo, Accion.Derecha];

  /// El ancho del traje de MOVERSE en una familia — las cuatro teclas lado a lado, o la tecla con flechas.
  public static float AnchoDeMovimiento(Dispositivos.TipoControl tipo)
  {
    // On a controller, movement is shown as a single four-arrow icon instead of four separate
    // actions.
    if (tipo != Dispositivos.TipoControl.Teclado) return Ancho("MOV", tipo);
    float t = 0;
    // A gap is added after every key, and the extra one after the last is removed below. For
    // example, four 26 px keys give 4*26 + 3*3 = 113.
    foreach (var a in Caminar) t += AnchoDeAccion(a, tipo) + HuecoTeclas;
    return t - HuecoTeclas;
  }

  /// Dibuja el traje de MOVERSE en una familia.
  public static void Movimiento(float x, float y, Dispositivos.TipoControl tipo, bool sobreClaro = false)
  {
    if (tipo != Dispositivos.TipoControl.Teclado) { Dibujar(x, y, "MOV", tipo, sobreClaro); return; }
    // This must advance x exactly as AnchoDeMovimiento adds widths, so callers can reserve space
    // first and then draw.
    foreach (var a in Caminar) { DeAccion(x, y, a, tipo, sobreClaro); x += AnchoDeAccion(a, tipo) + HuecoTeclas; }
  }

  private const float HuecoTeclas = 3;

  /// Direction prompt: a rounded key with arrows inside — MOV four, UD up and down, DER one
  /// pointing right.
  private static void Direccion(float x, float y, string cual, bool sobreClaro)
  {
    var rec = new Rectangle(x, y, Lado, Lado);
    Color tinta = sobreClaro ? Paleta.Fondo : Paleta.Texto;
    void Punta(Vector2 p1, Vector2 p2, Vector2 p3) => DrawTriangle(p1, p2, p3, tinta);
    DrawRectangleRounded(rec, 0.35f, 6, Paleta.ConAlfa(sobreClaro ? Paleta.Fondo : Raylib_cs.Color.White, 0.10f));
    DrawRectangleRoundedLines(rec, 0.35f, 6, Paleta.ConAlfa(tinta, 0.85f));
    float cx = rec.X + rec.Width/2, cy = rec.Y + rec.Height/2;
    if (cual == "MOV") // flechas para TODOS LADOS
    {
      Punta(new Vector2(cx,cy-8), new Vector2(cx-4.5f,cy-3), new Vector2(cx+4.5f,cy-3));
      Punta(new Vector2(cx,cy+8), new Vector2(cx+4.5f,cy+3), new Vector2(cx-4.5f,cy+3));
      Punta(new Vector2(cx-8,cy), new Vector2(cx-3,cy+4.5f), new Vector2(cx-3,cy-4.5f));
      Punta(new Vector2(cx+8,cy), new Vector2(cx+3,cy-4.5f), new Vector2(cx+3,cy+4.5f));
    }
    else if (cual == "UD")
    {
      Punta(new Vector2(cx, cy-8), new Vector2(cx-4.5f, cy-2), new Vector2(cx+4.5f, cy-2));
      Punta(new Vector2(cx, cy+8), new Vector2(cx+4.5f, cy+2), new Vector2(cx-4.5f, cy+2));
    }
    else // DER
      Punta(new Vector2(cx+6, cy), new Vector2(cx-3, cy-4.5f-1), new Vector2(cx-3, cy+4.5f+1));
  }

  /// Botón de hombro o de menú en el mando: una caja redondeada con el nombre que le pone su
  /// fabricante.
  private static void Gatillo(float x, float y, string nombre, bool sobreClaro)
  {
    float w = Texto.Medir(nombre, 12) + 16;                          // el nombre manda el ancho
    // The 18 px box is moved down 4 px so it sits centred in the 26 px row that the round buttons
    // occupy.
    var rec = new Rectangle(x, y + 4, w, 18);
    Color tinta = sobreClaro ? Paleta.Fondo : Paleta.Texto;
    DrawRectangleRounded(rec, 0.6f, 6, Paleta.ConAlfa(sobreClaro ? Paleta.Fondo : Raylib_cs.Color.White, sobreClaro ? 0.16f : 0.10f));
    DrawRectangleRoundedLines(rec, 0.6f, 6, Paleta.ConAlfa(tinta, 0.85f));
    // Text is placed 6 px above the centre, half the 12 px font size, so it sits vertically
    // centred.
    Texto.Dibujar(nombre, (int)(rec.X + rec.Width/2 - Texto.Medir(nombre, 12)/2f), (int)(rec.Y + rec.Height/2 - 6), 12, tinta);
  }

  /// Keyboard prompt: the KEY that does the same as the controller button.
  private static void Teclado(float x, float y, string letraMando, bool sobreClaro) => TeclaLiteral(x, y, Tecla(letraMando), sobreClaro);

  /// La TECLA en su caja — altura fija y ancho del nombre, nunca menos que un lado.
  private static void TeclaLiteral(float x, float y, string t, bool sobreClaro)
  {
    float w = Math.Max(Lado, Texto.Medir(t, 12) + 14);                 // el letrerito manda el ancho
    var rec = new Rectangle(x, y, w, Lado);
    Color tinta = sobreClaro ? Paleta.Fondo : Paleta.Texto;
    // Look de TECLA: caja con borde marcado y un "bajo" de sombra para dar la sensacion de tecla que se aprieta
    DrawRectangleRec(rec, Paleta.ConAlfa(sobreClaro ? Paleta.Fondo : Raylib_cs.Color.White, sobreClaro ? 0.16f : 0.08f));
    DrawRectangleLinesEx(rec, 1.5f, Paleta.ConAlfa(tinta, 0.85f));
    // This is a 2 px strip just inside the bottom edge, inset 2 px at each side, which gives the
    // key its pressed-down shadow.
    DrawRectangle((int)rec.X + 2, (int)(rec.Y + rec.Height - 3), (int)rec.Width - 4, 2, Paleta.ConAlfa(tinta, 0.50f));
    int tw = Texto.Medir(t, 12);
    Texto.Dibujar(t, (int)(rec.X + rec.Width/2 - tw/2f), (int)(rec.Y + rec.Height/2 - 6), 12, tinta);
  }

  /// Xbox controller prompt: colored circle with its letter (Y/B/A/X) centered.
  private static void Xbox(float x, float y, string letra, bool sobreClaro)
  {
    var center = new Vector2(x + Lado/2f, y + Lado/2f);
    // The radius is one pixel short of half the side (12 for 26), so the outline stays inside the
    // square.
    const float r = Lado/2f - 1;
    Color face = letra switch
    {
      "A" => new Color(96, 176, 62, 255),    // verde
      "B" => new Color(210, 68, 63, 255),    // rojo-naranja
      "X" => new Color(56, 122, 214, 255),   // azul
      "Y" => new Color(224, 176, 40, 255),   // dorado
      _   => Paleta.TextoTenue,
    };
    DrawCircleV(center, r, face);
    DrawCircleLinesV(center, r, Paleta.ConAlfa(Raylib_cs.Color.Black, 0.35f));
    int tw = Texto.Medir(letra, 14);
    Texto.Dibujar(letra, (int)(center.X - tw/2f), (int)(center.Y - 7), 14, Raylib_cs.Color.White);
  }

  /// PlayStation controller prompt: the button symbol is DRAWN inside a ring.
  /// A = blue X, B = red O, X = pink square, Y = green triangle.
  private static void PlayStation(float x, float y, string letraMando, bool sobreClaro)
  {
    var center = new Vector2(x + Lado/2f, y + Lado/2f);
    const float r = Lado/2f - 1;
    DrawCircleV(center, r, Paleta.ConAlfa(sobreClaro ? Paleta.Fondo : Raylib_cs.Color.White, sobreClaro ? 0.22f : 0.10f));
    DrawCircleLinesV(center, r, Paleta.ConAlfa(sobreClaro ? Paleta.Fondo : Paleta.Texto, 0.7f));
    // The symbol fits in a square of half-side 0.55*r, which is 6.6 px when Lado is 26. Any letter
    // other than A, B, X or Y leaves the ring empty.
    float s = r * 0.55f; // símbolo dentro del círculo
    switch (letraMando)
    {
      case "A": { Color azul = new Color(122,143,224,255); // X azul
        DrawLineEx(new Vector2(center.X-s,center.Y-s), new Vector2(center.X+s,center.Y+s), 2.4f, azul);
        DrawLineEx(new Vector2(center.X+s,center.Y-s), new Vector2(center.X-s,center.Y+s), 2.4f, azul); break; }
      // The ring is 2.4 px thick (s-1.2 to s+1.2), matching the line width of the other three
      // symbols.
      case "B": DrawRing(center, s-1.2f, s+1.2f, 0, 360, 28, new Color(229,83,91,255)); break; // O roja
      case "X": { Color rosa = new Color(229,111,176,255); // cuadrado rosa
        DrawRectangleLinesEx(new Rectangle(center.X-s, center.Y-s, s*2, s*2), 2.4f, rosa); break; }
      case "Y": { Color verde = new Color(79,191,159,255); // triángulo verde
        var p1=new Vector2(center.X, center.Y-s-1); var p2=new Vector2(center.X-s, center.Y+s); var p3=new Vector2(center.X+s, center.Y+s);
        DrawLineEx(p1,p2,2.4f,verde); DrawLineEx(p2,p3,2.4f,verde); DrawLineEx(p3,p1,2.4f,verde); break; }
    }
  }

  /// Candado dibujado (arco + cuerpo + cerradura) desde la geometría.
  /// cx/cy = centro, lado = tamaño total.
  public static void Candado(float cx, float cy, float lado, Color color)
  {
    // The body is 62% of lado wide and 46% tall, and it sits 10% of lado below cy to leave room
    // for the arc.
    float w = lado * 0.62f, fh = lado * 0.46f;
    var cuerpo = new Rectangle(cx - w/2, cy - fh/2 + lado*0.10f, w, fh);
    float radioArco = w * 0.34f;
    // A half ring from 180 to 360 degrees, centred on the top edge of the body, forms the shackle
    // above it. It is 2.2 px thick.
    DrawRing(new Vector2(cx, cuerpo.Y), radioArco - 2.2f, radioArco, 180, 360, 24, color); // arco
    DrawRectangleRec(cuerpo, Paleta.ConAlfa(color, 0.90f));
    DrawRectangleLinesEx(cuerpo, 1.5f, color);
    // cerradura dentro del cuerpo
    DrawCircle((int)cx, (int)(cuerpo.Y + cuerpo.Height*0.40f), w*0.10f, Paleta.Fondo);
    // The keyhole slot starts at the circle's centre, 40% down the body, and runs 32% of the body
    // height below it.
    DrawRectangle((int)(cx-1), (int)(cuerpo.Y + cuerpo.Height*0.40f), 2, (int)(cuerpo.Height*0.32f), Paleta.Fondo);
  }
}
