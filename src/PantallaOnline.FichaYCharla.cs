using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Raylib_cs;
using Rl = Raylib_cs.Raylib;

namespace Stab;

/// <summary>
/// Amigos, perfil y los CHATS con los codigos /inv.
/// </summary>
public sealed partial class PantallaOnline
{
	static string NombreVisible(Juego juego) =>
		string.IsNullOrWhiteSpace(juego.Nombre) ? Idioma.T("SIN NOMBRE") : juego.Nombre.ToUpperInvariant();

	/// <summary>Un rectangulo tachado con rayas en diagonal y el borde tenue.</summary>
	static void Rayada(Rectangle r, Color color)
	{
		float alto = r.Height;
		var raya = Paleta.ConAlfa(color, 0.18f);
		// The lines start one height to the left so the strokes also cover the left corner. Each
		// stroke is cut to the rectangle's edges. Those that end up with no width are skipped.
		for (float x = r.X - alto; x < r.X + r.Width; x += 12f)
		{
			float x0 = MathF.Max(x, r.X);
			float x1 = MathF.Min(x + alto, r.X + r.Width);
			if (x1 <= x0) continue;
			// A 45° stroke: y goes down as x goes up, with the same slope on both clipped ends.
			Rl.DrawLineEx(new Vector2(x0, r.Y + (x + alto - x0)), new Vector2(x1, r.Y + (x + alto - x1)), 2, raya);
		}
		Rl.DrawRectangleLinesEx(r, 1, Paleta.ConAlfa(color, 0.4f));
	}

	/// <summary>Rectangulo del boton donde cayo la ultima barra: la X lo busca por la posicion, no por cuantas letras hubo antes.</summary>
	Rectangle BotonDeLaBarra(int i) =>
		i >= 0 && i < _cajasAccion.Count ? _cajasAccion[i] : new Rectangle(Accion.X, Accion.Y, 0, 44);

	/// <summary>Dibuja y lee UNA barra de botones al pie y devuelve cual se toco. Cada vuelta hace SU barra.</summary>
	int BarraAccion(params BotonAccion[] botones)
	{
		var r = Accion;
		float x = r.X;
		_cajasAccion.Clear();
		int toco = -1, hover = -1;
		int anchoPrincipal = 0;
		var tipoCtl = Dispositivos.Tipo();
		for (int i = 0; i < botones.Length; i++)
		{
			var b = botones[i];
			if (b.Info && Ui.MandaElMouse) continue;
			// La letra del atajo solo con teclado o mando.
			bool conAtajo = b.Letra != "" && !Ui.MandaElMouse;
			float anchoLetra = conAtajo ? Glifos.Ancho(b.Letra, tipoCtl) : 0;
			int w = Texto.Medir(b.Texto, 18) + 24 + (conAtajo ? (int)anchoLetra + 10 : 0);
			if (b.Deshabilitado && b.Motivo != "") w += Texto.Medir(b.Motivo, 12) + 18;
			// El ancho del principal (o del primero) da el del boton de Discord.
			if (b.Principal || anchoPrincipal == 0) anchoPrincipal = w;
			// When a button no longer fits, it and all the ones after it are left out, with no
			// box. Their keyboard shortcut still fires in the loop below.
			if (x + w > r.X + r.Width) break;
			var caja = new Rectangle(x, r.Y, w, 44);
			while (_cajasAccion.Count < i) _cajasAccion.Add(new Rectangle(r.X, r.Y, 0, 44));
			_cajasAccion.Add(caja);
			bool foco = _enAccion && _boton == i && !b.Info;
			bool osea = !b.Info && Rl.CheckCollisionPointRec(Ui.Mouse, caja);
			bool apretado = foco && !Ui.MandaElMouse;
			var cajaCrecida = Ui.Crecer(Ui.Id("accion", i), caja, (apretado || osea) && !b.Deshabilitado, 1.06f);
			if (b.Info)
			{
				Rl.DrawRectangleLinesEx(cajaCrecida, 1, Paleta.ConAlfa(Paleta.Pared, 0.8f));
				Texto.Dibujar(b.Texto, (int)cajaCrecida.X + 16, (int)cajaCrecida.Y + 13, 18,
					Paleta.ConAlfa(Paleta.TextoTenue, 0.8f));
			}
			else if (b.Deshabilitado)
			{
				Rl.DrawRectangleLinesEx(cajaCrecida, 1, Paleta.ConAlfa(Paleta.TextoTenue, 0.35f));
				// Con el motivo al lado: por que no se puede.
				Texto.Dibujar(b.Texto, (int)cajaCrecida.X + 16, (int)cajaCrecida.Y + 13, 18,
					Paleta.ConAlfa(Paleta.TextoTenue, 0.5f));
				if (b.Motivo != "")
				{
					int mw = Texto.Medir(b.Motivo, 12);
					Texto.Dibujar(b.Motivo, (int)(cajaCrecida.X + cajaCrecida.Width) - mw - 12,
						(int)cajaCrecida.Y + 16, 12, Paleta.Peligro);
				}
			}
			else if (b.Principal)
			{
				var fondo = apretado || osea ? Paleta.Acento : Paleta.ConAlfa(Paleta.Acento, 0.88f);
				Rl.DrawRectangleRec(cajaCrecida, fondo);
				Texto.Dibujar(b.Texto, (int)cajaCrecida.X + 16, (int)cajaCrecida.Y + 13, 18, Paleta.Fondo);
			}
			else
			{
				var color = b.Peligro ? Paleta.Peligro : apretado || osea ? Paleta.Texto : Paleta.TextoTenue;
				Rl.DrawRectangleLinesEx(cajaCrecida, apretado ? 2 : 1,
					b.Peligro ? Paleta.Peligro : apretado ? Color.White : Paleta.Pared);
				Texto.Dibujar(b.Texto, (int)cajaCrecida.X + 16, (int)cajaCrecida.Y + 13, 18, color);
			}
			if (conAtajo && !b.Deshabilitado)
				Glifos.Dibujar(cajaCrecida.X + cajaCrecida.Width - anchoLetra - 12, cajaCrecida.Y + 9, b.Letra,
					tipoCtl, b.Principal && !b.Info);
			if (osea && !b.Deshabilitado) hover = i;
			if (osea && Rl.IsMouseButtonPressed(MouseButton.Left) && !b.Deshabilitado) toco = i;
			if (foco && !_editando && _nav.Confirmar() && !b.Deshabilitado) toco = i;
			x += w + 10;
		}
		// The sound plays only when the hover enters a new button, not on every frame it stays
		// there, and not when it leaves.
		if (hover != _hoverAccion)
		{
			if (hover >= 0) Sonidos.Reproducir("mover");
			_hoverAccion = hover;
		}
		// Apretar la tecla o el botón del control lleva al mismo botón que tocar el suyo.
		if (!_editando) for (int i = 0; i < botones.Length; i++)
		{
			if (botones[i].Deshabilitado || botones[i].Info) continue;
			if (botones[i].Letra == "X" && BotonX()) toco = i;
			if (botones[i].Letra == "Y" && BotonY()) toco = i;
		}
		DiscordAccion(r.X, r.Y + 52, anchoPrincipal * 0.75f);
		return toco;
	}

	/// <summary>Los tres sellos DEMO de la maqueta ya no van.</summary>
	static void SelloMuestra()
	{
	}

	void AvisarSinCuenta() => Avisar("entra a tu cuenta para agregar amigos");

	/// <summary>
	/// El boton del Discord en el pie de cada pantalla donde hay cuenta.
	/// </summary>
	static void DiscordAccion(float x, float y, float ancho)
	{
		string dc = Actualizacion.Discord;
		// With no Discord address set, the button is not drawn and does not take up space.
		if (dc.Length == 0 || string.IsNullOrWhiteSpace(dc)) return;
		// Never narrower than 96 px, even if the main button is small: 0.75 of a 100 px button
		// would give 75, so it gets 96.
		var r = new Rectangle(x, y, MathF.Max(96, ancho), 32);
		bool osea = Rl.CheckCollisionPointRec(Ui.Mouse, r);
		Rl.DrawRectangleRec(r, Paleta.ConAlfa(Violeta, osea ? 0.55f : 0.22f));
		Rl.DrawRectangleLinesEx(r, osea ? 2 : 1, Paleta.ConAlfa(Violeta, osea ? 1 : 0.7f));
		int w = Texto.Medir("Discord", 16);
		Texto.Dibujar("Discord", (int)(r.X + r.Width / 2 - w / 2f), (int)r.Y + 8, 16,
			osea ? Color.White : Paleta.Texto);
		if (osea && Rl.IsMouseButtonPressed(MouseButton.Left))
		{
			Sonidos.Reproducir("elegir");
			Rl.OpenURL(dc);
		}
	}

	/// <summary>Solo en la DEMO: el sello DEMO en el rincon del sistema.</summary>
	void Hints(string texto)
	{
		if (!Maqueta.Demo) return;
		int w = Texto.Medir("DEMO", 12);
		Texto.Dibujar("DEMO", (int)(Sistema.X + Sistema.Width) - w - 110,
			(int)Sistema.Y + 8, 12, Paleta.Acento);
	}

	void TarjetaPersonaje(Juego juego, string titulo, string etiqueta, int color, int skin, int sombrero,
		(string, string)[] datos, string pie)
	{
		var r = Tarjeta;
		Rl.DrawRectangleRec(r, Paleta.ConAlfa(Color.White, 0.02f));
		Rl.DrawRectangleLinesEx(r, 1, Paleta.ConAlfa(Paleta.Pared, 0.9f));
		Texto.Dibujar(titulo, (int)r.X + 18, (int)r.Y + 16, 16, Paleta.TextoTenue);
		int w = Texto.Medir(etiqueta, 12);
		Texto.Dibujar(etiqueta, (int)(r.X + r.Width) - w - 18, (int)r.Y + 19, 12, Paleta.Acento);

		Ui.Vitrina(new Vector2(r.X + r.Width / 2, r.Y + r.Height * 0.4f),
			color, skin, sombrero,
			(float)Rl.GetTime(),
			Ui.ZoomQueEntra(r.Height * 0.52f, 2.6f));
		float y = r.Y + r.Height * 0.4f + r.Height * 0.26f + 14;
		foreach (var (nombre, valor) in datos)
		{
			if (nombre == "")
			{
				int w3 = Texto.Medir(valor, 28);
				Texto.Dibujar(valor, (int)(r.X + r.Width / 2 - w3 / 2f), (int)y, 28, Paleta.Texto);
				y += 40;
				continue;
			}
			Texto.Dibujar(nombre, (int)r.X + 22, (int)y, 12, Paleta.TextoTenue);
			int w2 = Texto.Medir(valor, 16);
			Texto.Dibujar(valor, (int)(r.X + r.Width) - w2 - 22, (int)y - 2, 16, Paleta.Texto);
			y += 26;
		}
		if (pie != "")
			Ui.TextoEn(pie, r.X + r.Width / 2, (int)(r.Y + r.Height) - 34, 12,
				Paleta.ConAlfa(Paleta.TextoTenue, 0.8f));
	}

	void Ficha(Juego juego, string etiqueta = "")
	{
		var r = Tarjeta;
		r.X += _deslizPanel;
		Rl.DrawRectangleRec(r, Paleta.ConAlfa(Color.White, 0.02f));
		if (_focoFicha) Ui.BordeNeon(r, Paleta.Acento, (float)Rl.GetTime());
		else Rl.DrawRectangleLinesEx(r, 1, Paleta.ConAlfa(Paleta.Pared, 0.9f));
		var nombreMarco = new Rectangle(r.X + 60, r.Y + 8, r.Width - 120, 36);
		if (_editandoNombre)
		{
			juego.Nombre = CampoEditable(nombreMarco, juego.Nombre, true, false,
				"TU NOMBRE", out _, out bool salio, 10);
			if (salio)
			{
				_editandoNombre = false;
				_editando = false;
				juego.ConfirmarNombre();
			}
		}
		else
		{
			string texto = NombreVisible(juego);
			int w = Texto.Medir(texto, 24);
			bool osea = Rl.CheckCollisionPointRec(Ui.Mouse, nombreMarco);
			Texto.Dibujar(texto, (int)(r.X + r.Width / 2 - w / 2f), (int)r.Y + 14, 24,
				osea ? Paleta.Acento : Paleta.Texto);
			if (osea)
				Rl.DrawRectangle((int)(r.X + r.Width / 2 - w / 2f), (int)r.Y + 40, w, 1, Paleta.Acento);
			// Editing starts only if nothing else is being edited and the name modal allows it.
			if (osea && Rl.IsMouseButtonPressed(MouseButton.Left) && !_editando && ModalNombre.Pedir())
			{
				_editandoNombre = true;
				_editando = true;
			}
		}
		if (etiqueta != "")
		{
			int w2 = Texto.Medir(etiqueta, 12);
			Texto.Dibujar(etiqueta, (int)(r.X + r.Width) - w2 - 14, (int)r.Y + 12, 12,
				Paleta.Acento);
		}

		int c = juego.Color, s = juego.Skin, som = juego.Sombrero;
		var marco = new Rectangle(r.X + 16, r.Y + 52, r.Width - 32, 0);
		// Q y E cambian de apartado en la pinta mientras el foco no esta en la ficha.
		if (!_focoFicha && !_editando)
		{
			if (Rl.IsKeyPressed(KeyboardKey.Q)) _pinta.CambiarApartado(-1);
			if (Rl.IsKeyPressed(KeyboardKey.E)) _pinta.CambiarApartado(1);
		}
		// Silencio is turned off only while the look editor runs and is then restored, so
		// navigation sounds come back in this block without changing the rest of the screen.
		bool callado = Navegador.Silencio;
		Navegador.Silencio = false;
		int que = _pinta.Correr(marco, ref c, ref s, ref som,
			_focoFicha && !_editando && _fichaGrilla ? _nav : null,
			true, true, (float)Rl.GetTime(), true, !Dispositivos.HayControl);
		Navegador.Silencio = callado;
		juego.Color = c; juego.Skin = s; juego.Sombrero = som;
		// Code -2 or 3 means leaving the grid. Focus goes back to the look section, not to the
		// name.
		bool atras = que is -2 or 3;
		if (atras) _fichaGrilla = false;
		if (atras) _fichaSeccion = 1;

		// El foco del mando: marco en el nombre o en la vitrina.
		if (_focoFicha && !_editando && !Ui.MandaElMouse)
		{
			if (_fichaSeccion == 0 && !_fichaGrilla)
				Rl.DrawRectangleLinesEx(new Rectangle(nombreMarco.X - 4, nombreMarco.Y - 2,
						nombreMarco.Width + 8, nombreMarco.Height + 4),
					2, Paleta.Acento);
			else if (_fichaSeccion == 1)
			{
				var caja = new Rectangle(marco.X - 6, marco.Y - 4,
					marco.Width + 12, _pinta.Alto(marco) + 8);
				if (_fichaGrilla) Ui.BordeNeon(caja, Paleta.Acento, (float)Rl.GetTime());
				else Rl.DrawRectangleLinesEx(caja, 2, Paleta.Acento);
			}
		}

		// Lo que queda abajo, hasta los botones: el personaje, si entra.
		float yCab = r.Y + 52 + _pinta.Alto(marco) + 12;
		float altoCab = r.Y + r.Height - 60 - yCab;
		// The character is drawn only if it has more than 90 px of room between the editor and the
		// buttons.
		if (altoCab > 90)
		{
			float zoomCab = Ui.ZoomQueEntra(altoCab, 2.2f);
			Ui.Vitrina(new Vector2(r.X + r.Width / 2, yCab + altoCab * 0.5f),
				c, s, som, (float)Rl.GetTime(), zoomCab, 0.5f, r.Y + r.Height - 50, 0f);
		}
		if (_zona != Zona.Amigos)
		{
			// Abajo de la ficha los MISMOS botones de siempre en su estilo
			// (BotonChico), como en las otras pestañas.
			float by = r.Y + r.Height - 44, gap = 16f;
			float w = (r.Width - 32 - gap) / 3;
			bool foco = _focoFicha && !_editando && !_fichaGrilla && _fichaSeccion == 2 && !Ui.MandaElMouse;
			if (foco)
				Rl.DrawRectangleLinesEx(new Rectangle(r.X + 12, by - 6, r.Width - 24, 44),
					2, Paleta.Acento);
			var dest = BotonesDeFicha();
			var etq = dest.Select(z => z == Zona.Chats ? "CHATS" : z == Zona.Perfil ? "PERFIL" : "AMIGOS").ToList();
			// En la DEMO, AMIGOS lleva entre guiones los tres de la maqueta.
			float w2 = etq.Count > 0 ? (r.Width - 32 - (etq.Count - 1) * 8) / etq.Count : w;
			for (int k = 0; k < etq.Count; k++)
			{
				var caja = new Rectangle(r.X + 16 + k * (w2 + 8), by, w2, 32);
				if (foco && _fichaBoton == k)
					Rl.DrawRectangleLinesEx(caja, 2, Paleta.Acento);
				string etiquetaBoton = etq[k] == "AMIGOS" && Maqueta.Demo
				? $"{Idioma.T("AMIGOS")} - {3}" : etq[k];
				if (BotonChico(caja, etiquetaBoton))
				{
					_focoFicha = false;
					IrAModulo(dest[k]);
				}
				// Con cuenta de verdad y la opcion prendida: el puntito del mensaje y
				// del pedido de amistad que todavia no se leyeron.
				if (!Maqueta.Demo)
				{
					if (etq[k] == "CHATS") PuntitoAviso(caja, CuentaLocal.MensajesNuevos);
					else if (etq[k] == "AMIGOS" && PerfilLocal.AvisarSolicitudes)
						PuntitoAviso(caja, CuentaLocal.Solicitudes);
				}
			}
			// Keeps the pad selection inside the current buttons if their number dropped. With no
			// buttons it stays at 0.
			_fichaBoton = Math.Clamp(_fichaBoton, 0, Math.Max(0, etq.Count - 1));
		}
	}

	/// <summary>El puntito rojo con el número encima de un botón de abajo de la ficha.</summary>
	public static void PuntitoAviso(Rectangle caja, int cuantos)
	{
		if (cuantos <= 0) return;
		Rl.DrawCircle((int)(caja.X + caja.Width) - 4, (int)caja.Y + 4, 7, Paleta.Peligro);
		// From 10 on, it shows "+" so the text fits inside the 7 px dot.
		string num = cuantos > 9 ? "+" : $"{cuantos}";
		int w = Texto.Medir(num, 10);
		Texto.Dibujar(num, (int)(caja.X + caja.Width) - 4 - w / 2, (int)caja.Y - 1, 10, Color.White);
	}

	// ---------------------------------------------------------------- el chat

	void AbrirCharla(int cual)
	{
		_charla = cual;
		_mensajeNuevo = "";
		_respuestaEn = 0;
		_mensajes.Clear();
		_mensajes.Add((false, $"{Idioma.T("que onda!")} {Idioma.T(Charlas[cual].Item2)}"));
		_mensajes.Add((true, "listo, arma la sala"));
		_mensajes.Add((false, "te paso el codigo: K7RQ2"));
	}

	/// <summary>La charla con alguien: el sector de CHATS con la barra de volver.</summary>
	void VistaCharla(Juego juego)
	{
		var ch = Charlas[_charla];
		BarraSuperior(juego, "CHAT - " + ch.Item1, () => _charla = -1);
		var r = Contenido;
		Rl.DrawRectangleLinesEx(r, 1, Paleta.ConAlfa(Paleta.Pared, 0.5f));
		// El amigo contesta solo a los ratos, con cosas de la demo.
		if (_respuestaEn > 0)
		{
			_respuestaEn -= Rl.GetFrameTime();
			if (_respuestaEn <= 0)
			{
				string[] salen = { "jaja va", "listo, entro", "una mas y me voy", "buenisimo",
				   "ahi te espero" };
				// The reply counter only goes up, so the replies cycle in order through the five
				// phrases.
				_mensajes.Add((false, salen[_cualRespuesta++ % salen.Length]));
			}
		}

		var campo = new Rectangle(r.X + 12, r.Y + r.Height - 48, r.Width - 24, 36);
		float arriba = campo.Y - 16;
		for (int i = _mensajes.Count - 1; i >= 0 && arriba > r.Y + 16; i--)
		{
			var (mio, texto) = _mensajes[i];
			int w = Texto.Medir(texto, 16);
			var burbuja = new Rectangle(mio ? r.X + r.Width - w - 52 : r.X + 16,
				arriba - 34, w + 28, 32);
			Rl.DrawRectangleRec(burbuja, mio ? Paleta.ConAlfa(Paleta.Acento, 0.12f)
				: Paleta.ConAlfa(Color.White, 0.03f));
			Rl.DrawRectangleLinesEx(burbuja, 1, mio ? Paleta.ConAlfa(Paleta.Acento, 0.6f) : Paleta.Pared);
			Texto.Dibujar(texto, (int)burbuja.X + 14, (int)burbuja.Y + 8, 16, Paleta.Texto);
			arriba -= 42;
		}

		_mensajeNuevo = CampoEditable(campo, _mensajeNuevo, true, false, "escribe un mensaje...",
			out bool piden, out bool salio);
		if (piden) { _editando = true; _editandoNombre = false; }
		if (salio)
		{
			// Only a real Enter sends. An enter from the field for another reason just stops the
			// typing.
			bool mandar = Rl.IsKeyPressed(KeyboardKey.Enter)
				|| Rl.IsKeyPressed(KeyboardKey.KpEnter);
			_editando = false;
			if (mandar && _mensajeNuevo.Trim() != "")
			{
				_mensajes.Add((true, _mensajeNuevo.Trim()));
				_mensajeNuevo = "";
				// El amigo contesta a los ratos, como un humano que encima le esta picando al otro juego.
				_respuestaEn = 1.2f;
				// After sending with the keyboard, focus stays in the field so you can keep
				// typing.
				_editando = true;
			}
		}

		int tocada = BarraAccion(new BotonAccion("VOLVER A LOS CHATS", "B", false));
		if (tocada == 0 || (!_editando && _nav.Volver())) { _charla = -1; return; }
		Hints("ENTER: mandar  -  ESC: dejar de escribir  -  demo: el amigo contesta solo");
		TarjetaMia(juego, "");
	}

	// --------------------------------------------- chat con amigos de verdad

	/// <summary>El codigo del comando /inv si el mensaje lo es; si no, null.</summary>
	static string CodigoDeInvitacion(string texto)
	{
		// The prefix is "/inv" followed by a space and is case-sensitive. The code after it is
		// trimmed and upper-cased before validating, so "/inv k7rq2" counts, but "/INV K7RQ2" does
		// not.
		if (!texto.StartsWith("/inv ", StringComparison.Ordinal)) return null;
		string cod = texto[5..].Trim().ToUpperInvariant();
		return CodigoSala.EsValido(cod) ? cod : null;
	}

	/// <summary>Las que llevan mas de un minuto dejan de servir: el recuadro mira al reloj, no a la cuenta.</summary>
	static bool InvitacionVencida(long ts)
	{
		// Compares whole seconds since the Unix epoch. With VidaInvitacion at 60, a code stamped
		// at ts = 1000 is already expired when the clock reads 1060, because the test is >=, not
		// >.
		return DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts >= VidaInvitacion;
	}

	/// <summary>
	/// Las charlas de la cuenta de verdad: una lectura cada 10 segundos mientras
	/// esta a la vista. Sin cuenta no hay nada que leer y queda la lista vieja.
	/// </summary>
	void RefrescarCharlas()
	{
		if (!CuentaLocal.SesionAbierta) return;
		_charlasReloj += Rl.GetFrameTime();
		if (_charlasPidiendo || _charlasReloj < 10f) return;
		_charlasPidiendo = true;
		// The timer and the flag are reset in finally, so a network failure waits another 10
		// seconds before retrying, with no burst of requests. A failed read leaves _charlasReal
		// unchanged.
		Task.Run(async () =>
		{
			try { _charlasReal = await AmigosRed.Charlas(); }
			catch { /* sin red la ultima lectura sigue */ }
			finally { _charlasReloj = 0f; _charlasPidiendo = false; }
		});
	}

	void AbrirCharlaReal(string id, string nombre, bool con) =>
		AbrirCharlaReal(new AmigosRed.Charla(id, nombre, con, 0, "", 0));

	/// <summary>
	/// Abre el chat con alguien. Los nuevos que traia se descuentan apenas
	/// se entra: si no, el punto volvia a prender en cada refresco.
	/// </summary>
	void AbrirCharlaReal(AmigosRed.Charla ch)
	{
		Sonidos.Reproducir("elegir");
		_chatAbiertoId = ch.Id;
		_chatAbiertoNombre = ch.Nombre;
		_chatAbiertoCon = ch.Con;
		_chatMensajes = new List<AmigosRed.Mensaje>();
		// 99 is above the 3-second threshold, so the first read of the chat goes out on the very
		// next frame.
		_chatReloj = 99f;
		_mensajeNuevo = "";
		_editando = false;
		// The count never drops below zero, even if the chat brings more new messages than the
		// global counter holds.
		CuentaLocal.MensajesNuevos = Math.Max(0, CuentaLocal.MensajesNuevos - ch.Nuevos);
	}

	void MandarMensajeReal(string texto)
	{
		texto = texto.Trim();
		// Blank text or text over 200 characters (after trimming) is dropped silently, with no
		// sound and no message added.
		if (texto == "" || texto.Length > 200) return;
		Sonidos.Reproducir("elegir");
		var enviado = new AmigosRed.Mensaje(CuentaLocal.Id, texto,
		   DateTimeOffset.UtcNow.ToUnixTimeSeconds());
		_chatMensajes.Add(enviado);
		var id = _chatAbiertoId;
		Task.Run(async () =>
		{
			if (!await AmigosRed.Mandar(id, texto))
			{
				_chatMensajes = _chatMensajes.Where(x => !x.Equals(enviado)).ToList();
				Avisar("no se pudo mandar el mensaje");
				return;
			}
			// Setting both timers to 99 forces the chat and the chat list to be reread right after
			// the send. This runs only if Mandar reports the message delivered.
			_chatReloj = 99f;
			_charlasReloj = 99f;
		});
	}

	/// <summary>El chat con la cuenta de verdad: los mensajes de la cuenta, con campo y volver.</summary>
	void VistaCharlaReal(Juego juego)
	{
		BarraSuperior(juego, "CHAT - " + _chatAbiertoNombre, () => _chatAbiertoId = "");
		var r = Contenido;
		Rl.DrawRectangleLinesEx(r, 1, Paleta.ConAlfa(Paleta.Pared, 0.5f));
		// El puntito en vivo, y la lectura que trae los mensajes nuevos: cada 3
		// segundos mientras el chat esta abierto y sin pedir otra antes de que
		// llegue la de la anterior.
		Rl.DrawCircle((int)r.X + 14, (int)r.Y + 14, 4,
			_chatAbiertoCon ? Bien : Paleta.ConAlfa(Paleta.TextoTenue, 0.45f));
		_chatReloj += Rl.GetFrameTime();
		// The _chatPidiendo flag keeps at most one read in flight. The timer restarts when the
		// request leaves, not when it returns, so a slow reply doesn't add to the 3 seconds.
		if (!_chatPidiendo && _chatReloj >= 3f)
		{
			_chatPidiendo = true;
			_chatReloj = 0f;
			var id = _chatAbiertoId;
			// The id is copied before the task starts. If the chat is closed or changed while
			// waiting, the request still goes to the chat that was open when it was sent.
			Task.Run(async () =>
			{
				try
				{
					var ch = await AmigosRed.Chat(id);
					// Solo se cambia la lista si trajo igual o mas, para no
					// reemplazarla por una respuesta floja.
					if (id == _chatAbiertoId && ch.Count >= _chatMensajes.Count) _chatMensajes = ch;
				}
				catch { }
				finally { _chatPidiendo = false; }
			});
		}

		var campo = new Rectangle(r.X + 12, r.Y + r.Height - 48, r.Width - 24, 36);
		float arriba = campo.Y - 16;
		if (_chatMensajes.Count == 0)
			Ui.TextoEn("todavia sin mensajes - rompe el hielo", r.X + r.Width / 2, (int)(r.Y + r.Height / 2) - 10,
				14, Paleta.TextoTenue);
		// Los codigos de sala que ya pasaron su minuto no se muestran.
		_chatMensajes.RemoveAll(m => CodigoDeInvitacion(m.Texto) != null && InvitacionVencida(m.Ts));
		// La invitacion del amigo mas nueva: solo ese recuadro tiene el boton de entrar.
		int recuadroVivo = -1;
		// Scans from the newest message back and stops at the first invitation not sent by this
		// account. Own invitations never get the button, and older invitations from the friend are
		// drawn dimmed.
		for (int i = _chatMensajes.Count - 1; i >= 0; i--)
			if (_chatMensajes[i].De != CuentaLocal.Id && CodigoDeInvitacion(_chatMensajes[i].Texto) != null)
			{
				recuadroVivo = i;
				break;
			}
		for (int i = _chatMensajes.Count - 1; i >= 0 && arriba > r.Y + 16; i--)
		{
			var m = _chatMensajes[i];
			bool mio = m.De == CuentaLocal.Id;
			// Un codigo llega como RECUADRO con boton de entrar a la sala directo:
			// las letras sueltas en el medio no invitaban a nada.
			string codigoSala = CodigoDeInvitacion(m.Texto);
			if (codigoSala != null)
			{
				var caja = new Rectangle(mio ? r.X + r.Width - 336 : r.X + 16, arriba - 52, 320, 50);
				bool vivo = i == recuadroVivo;
				Rl.DrawRectangleRec(caja, Paleta.ConAlfa(Paleta.Acento, vivo ? 0.14f : 0.05f));
				Rl.DrawRectangleLinesEx(caja, vivo ? 2 : 1,
					Paleta.ConAlfa(Paleta.Acento, vivo ? 0.9f : 0.35f));
				Texto.Dibujar(mio ? "LO INVITASTE A TU SALA" : "TE INVITO A SU SALA",
					(int)caja.X + 12, (int)caja.Y + 8, 11, Paleta.Acento);
				Texto.Dibujar(string.Join(" ", codigoSala.ToCharArray()),
					(int)caja.X + 12, (int)caja.Y + 24, 18, Paleta.ConAlfa(Paleta.Texto, vivo ? 1 : 0.5f));
				// El recuadro vivo se puede entrar con el mouse o con la X.
				if (vivo)
				{
					// El boton mide lo que su rotulo mas la letra del atajo.
					float anchoLetra = Glifos.AnchoAtajo("X");
					int anchoRotulo = Texto.Medir(Idioma.Entrar, 14);
					float ancho = anchoRotulo + (anchoLetra > 0 ? anchoLetra + 8 : 0);
					var entrar = new Rectangle(caja.X + caja.Width - ancho - 34, caja.Y + 7,
						ancho + 24, 36);
					bool oseaInv = Rl.CheckCollisionPointRec(Ui.Mouse, entrar);
					bool tecleadoInv = !Ui.MandaElMouse && !_editando && !TecladoModal.Activo;
					float rotX = entrar.X + (entrar.Width - ancho) / 2;
					Rl.DrawRectangleRec(entrar, Paleta.ConAlfa(Paleta.Acento,
							 oseaInv || tecleadoInv ? 1f : 0.8f));
					Texto.Dibujar(Idioma.Entrar, (int)rotX,
						(int)(entrar.Y + entrar.Height / 2) - 7, 14, Paleta.Fondo);
					Glifos.Atajo(rotX + anchoRotulo + 8, entrar.Y + (entrar.Height - 26) / 2, "X", true);
					if ((oseaInv && Rl.IsMouseButtonPressed(MouseButton.Left)) || (tecleadoInv && BotonX()))
					{
						// La invitacion se marca usada: sirve para una sola entrada.
						string conQuien = _chatAbiertoId;
						// It is fired without waiting and without catching errors. The chat id is
						// copied before it, because entering the room may change the open chat.
						_ = Task.Run(() => AmigosRed.InvitacionUsada(conQuien));
						// Every invitation in the open chat is removed, not just the one entered,
						// so none of them keeps its button when coming back. The return below ends
						// the frame straight away, because the screen is changing rooms.
						_chatMensajes.RemoveAll(x => CodigoDeInvitacion(x.Texto) != null);
						Sonidos.Reproducir("elegir");
						juego.EntrarACodigo(codigoSala);
						return;
					}
				}
				arriba -= 60;
				continue;
			}
			int w = Texto.Medir(m.Texto, 16);
			var burbuja = new Rectangle(mio ? r.X + r.Width - w - 52 : r.X + 16,
				arriba - 34, w + 28, 32);
			Rl.DrawRectangleRec(burbuja, mio ? Paleta.ConAlfa(Paleta.Acento, 0.12f)
					: Paleta.ConAlfa(Color.White, 0.03f));
			Rl.DrawRectangleLinesEx(burbuja, 1, mio ? Paleta.ConAlfa(Paleta.Acento, 0.6f) : Paleta.Pared);
			Texto.Dibujar(m.Texto, (int)burbuja.X + 14, (int)burbuja.Y + 8, 16, Paleta.Texto);
			arriba -= 42;
		}

		_mensajeNuevo = CampoEditable(campo, _mensajeNuevo, true, false, "escribe un mensaje...",
			out bool piden, out bool salio);
		if (piden) { _editando = true; _editandoNombre = false; }
		if (salio)
		{
			bool mandar = Rl.IsKeyPressed(KeyboardKey.Enter)
				|| Rl.IsKeyPressed(KeyboardKey.KpEnter)
				|| (Dispositivos.HayControl && TecladoModal.UltimoAcepto);
			_editando = false;
			if (mandar && _mensajeNuevo.Trim() != "")
			{
				MandarMensajeReal(_mensajeNuevo);
				_mensajeNuevo = "";
				// Con mouse o teclado el chat te espera escribiendo; con mando
				// se sale del campo hasta volver a apretar A.
				if (!Dispositivos.HayControl) _editando = true;
			}
		}

		int tocada = BarraAccion(new BotonAccion("VOLVER A LOS CHATS", "B", false));
		if (tocada == 0 || (!_editando && !TecladoModal.Activo && _nav.Volver()))
		{
			_chatAbiertoId = "";
			_charlasReloj = 99f;
			return;
		}
		Hints("ENTER: mandar  -  A: escribir con el mando  -  ESC o B: volver");
		TarjetaMia(juego, "");
	}
}
