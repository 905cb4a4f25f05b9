/*
 * Translates the Spanish interface text into English when it is asked for, using the Spanish
 * string itself as the lookup key. Actual holds the one shared language choice, and T reads it on
 * every call, so changing it alters every later lookup with nothing to rebuild. A few properties
 * and helpers (button words, room titles, ordinals) choose their wording straight from Actual
 * without the table, so the same Spanish word can come out differently there than through T. When
 * AnotarFaltantes is on, English lookups that miss are collected in a sorted set under a lock, and
 * VolcarFaltantes writes that set to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Stab;

/// <summary>
/// Idioma de la interfaz. Default Espanol, ingles por opcion.
///
/// El juego esta escrito en espanol en todos lados y el texto en espanol es la clave:
/// T() TRADUCE AL DIBUJAR, asi que al pasar a ingles solo cambia la tabla y todo
/// lo que ya se renderiza se vuelve a traducir solo.
/// </summary>
public static class Idioma
{
    /// <summary>
    /// Stored as a byte, with Espanol as 0, so default(Cual) is Spanish. The members below do not
    /// all test it the same way. Nombre and the word properties check for Ingles and fall back to
    /// Spanish. T and Puesto check for Espanol and fall back to the English path. The two groups
    /// therefore agree only for the two named values.
    /// </summary>
    public enum Cual : byte { Espanol, Ingles }

    /// <summary>Si esta prendido, T() anota los textos que no tienen traduccion.</summary>
    public static bool AnotarFaltantes;

    /// <summary>
    /// The result depends only on c, not on Actual. Each language is therefore labelled in its own
    /// language whichever one is showing, for example "ESPAÑOL" even while the interface is in
    /// English. The label is not passed through T, and the table has no "ESPAÑOL" key, so T would
    /// return it unchanged anyway. With AnotarFaltantes on, T would also record it as missing.
    /// </summary>
    public static string Nombre(Cual c) => c == Cual.Ingles ? "ENGLISH" : "ESPAÑOL";

    /// <summary>
    /// Actual is read on every access, so the word flips as soon as the language changes. This
    /// bypasses the table on purpose in effect. The table maps "ENTRAR" to "SIGN IN", so
    /// T("ENTRAR") gives "SIGN IN" while this property gives "JOIN". Use the one whose English
    /// wording fits the screen.
    /// </summary>
    public static string Entrar => Actual == Cual.Ingles ? "JOIN" : "ENTRAR";
    /// <summary>
    /// The table maps "SALIR" to "QUIT", so T("SALIR") and this property differ in English: "QUIT"
    /// versus "LEAVE". The Spanish output is the same either way.
    /// </summary>
    public static string Salir => Actual == Cual.Ingles ? "LEAVE" : "SALIR";
    /// <summary>
    /// The abbreviation is expanded in English ("PTS" becomes "POINTS"). The table has entries only
    /// for longer phrases such as "PTS SEMANA" and "PTS TOTALES", with no bare "PTS" key. So
    /// T("PTS") would return "PTS" unchanged and, with logging on, record it as missing.
    /// </summary>
    public static string Pts => Actual == Cual.Ingles ? "POINTS" : "PTS";
    /// <summary>
    /// A one-letter player initial: "J" in Spanish and "P" in English. No single-letter key exists
    /// in the table, so this letter has to come from here rather than from T.
    /// </summary>
    public static string InicialJugador => Actual == Cual.Ingles ? "P" : "J";
    /// <summary>
    /// The table maps "LISTO" to "READY", so this property is the way to get "DONE" instead.
    /// Entries such as "LISTO: la sesion esta abierta" → "DONE: you are signed in" use the same
    /// sense but only as whole phrases.
    /// </summary>
    public static string Terminado => Actual == Cual.Ingles ? "DONE" : "LISTO";

    /// <summary>
    /// Builds a room title around a player-given name. Only the framing is language-dependent. The
    /// name itself is never looked up in the table, only trimmed and uppercased. The word order
    /// differs per language, which is why this is a method and not a T key.
    /// </summary>
    public static string SalaDe(string nombre)
    {
        // Null, empty and whitespace-only names all land here before Trim is reached, so Trim
        // never sees null. The fallback does go through T, giving "SALA SIN NOMBRE" in Spanish and
        // "UNNAMED ROOM" in English.
        if (string.IsNullOrWhiteSpace(nombre)) return T("SALA SIN NOMBRE");
        // Uppercasing uses the invariant culture, so the result does not depend on the machine's
        // regional settings, and "ñ" becomes "Ñ" as usual. Only outer whitespace is removed; inner
        // spaces stay. For example, "  la pieza  " becomes "LA PIEZA".
        var n = nombre.Trim().ToUpperInvariant();
        // English puts the possessive after the name and Spanish puts the prefix before it. For "
        // ana ": English gives "ANA'S ROOM" and Spanish gives "SALA DE ANA". A name ending in S
        // still gets "'S" ("CARLOS'S ROOM"). The result is already in the target language and
        // matches no table key, so feeding it to T returns it unchanged. With logging on, T would
        // also record it as missing.
        return Actual == Cual.Ingles ? n + "'S ROOM" : "SALA DE " + n;
    }

    /// <summary>Puesto ordinal: 1º en espanol, 1ST / 2ND / 3RD / 11TH en ingles.</summary>
    public static string Puesto(int n)
    {
        // Spanish uses one form for every number: the masculine ordinal indicator appended with no
        // space, as in 1º, 2º, 23º. Zero and negative values get it too ("0º", "-1º").
        if (Actual == Cual.Espanol) return n + "º";
        // The last two digits are kept so that 11, 12 and 13 (and 111, 212 and so on) can be
        // caught before the last-digit rule. Those take "TH" even though they end in 1, 2 or 3.
        // For a negative n, C#'s % keeps the sign, so both remainders are negative, no case
        // matches, and "TH" is used: -1 gives "-1TH".
        int resto = n % 100;
        // Traces: 1 → resto 1, last digit 1 → "ST"; 2 → "ND"; 3 → "RD"; 4 → "TH". 11, 12, 13 →
        // resto in 11..13 → "TH". 21 → resto 21, last digit 1 → "ST"; 22 → "ND"; 101 → resto 1 →
        // "ST". 111 → resto 11 → "TH"; 0 → last digit 0 → "TH".
        string sufijo = resto is >= 11 and <= 13 ? "TH" : (n % 10) switch { 1 => "ST", 2 => "ND", 3 => "RD", _ => "TH" };
        // The suffix is appended with no space and in uppercase, matching the all-caps style used
        // throughout the table. Results look like "1ST", "12TH", "23RD".
        return n + sufijo;
    }

    /// <summary>
    /// Takes Spanish text exactly as it is written at the call site and returns the text for
    /// Actual. It never returns null. It does not fill the "{}" markers found in keys such as
    /// "muevete con {}". The English value keeps the marker ("move with {}"), so any substitution
    /// has to happen after T, on the translated string. If substitution happens first, the
    /// filled-in text matches no key and stays in Spanish.
    /// </summary>
    public static string T(string texto)
    {
        // In Spanish the input comes back untouched, with no lookup and no logging. Null becomes
        // "" in either language: in English mode IsNullOrEmpty catches it and "?? \"\"" turns it
        // into "". Empty strings also return "". Whitespace-only strings are not caught here and
        // go on to the lookup.
        if (Actual == Cual.Espanol || string.IsNullOrEmpty(texto)) return texto ?? "";
        // The dictionary uses the default string comparer, which is ordinal and case-sensitive, so
        // every character must match. "si" gives "if" but "SI" gives "YES"; "Rondas" gives
        // "Rounds" and "RONDAS" gives "ROUNDS". Leading and trailing spaces are part of the key,
        // so " (demo)" matches but "(demo)" does not. The same applies to the double spaces around
        // "|" and "-" in the hint lines.
        if (_ingles.TryGetValue(texto, out var t)) return t;
        // Logging happens only in English mode and only on a miss, so Spanish play never adds
        // anything. The set ignores repeats, so a text drawn every frame is stored once. SortedSet
        // is not thread-safe, so the lock is required whenever more than one thread can call T.
        // The lock is taken only on a miss with logging on, so successful lookups never wait on
        // it.
        if (AnotarFaltantes)
            lock (_faltan) _faltan.Add(texto);
        // A miss falls back to the Spanish original, so untranslated text still draws, just in
        // Spanish. Nothing signals the miss to the caller; the only trace is the optional
        // missing-text set.
        return texto;
    }

    /// <summary>
    /// Writes the collected missing texts to ruta, one per line, in the set's ordinal order.
    /// File.WriteAllLines creates the file or overwrites it. An empty set still produces a file,
    /// just with no lines. The set is never cleared, so each call rewrites the full list gathered
    /// since startup. Any I/O exception from the write reaches the caller.
    /// </summary>
    public static void VolcarFaltantes(string ruta)
    {
        // When logging is off, nothing is written and no file is created. This holds even if the
        // set gained entries during an earlier period when logging was on.
        if (!AnotarFaltantes) return;
        // The lock is held for the whole write. Any T call that misses while logging is on waits
        // until the file is done. That wait is what keeps the set from changing while
        // WriteAllLines enumerates it, because a SortedSet modified during enumeration throws.
        // This only holds because every Add in the shown code also takes this lock.
        lock (_faltan) File.WriteAllLines(ruta, _faltan);
    }

    /// <summary>Idioma que esta mostrando el juego ahora mismo.</summary>
    public static Cual Actual { get; set; } = Cual.Espanol;

    /// <summary>
    /// Missing texts, kept unique and sorted with the ordinal comparer. The order follows UTF-16
    /// code values, not dictionary order. Uppercase sorts before lowercase and accented letters
    /// come after plain ASCII, so "ZONA" sorts ahead of "abc" and "Ñ" after "Z". The same comparer
    /// decides duplicates, so two texts that differ only in case are both kept.
    /// </summary>
    static readonly SortedSet<string> _faltan = new(StringComparer.Ordinal);

    /// <summary>
    /// Spanish-to-English pairs, keyed by the exact Spanish text passed to T. The indexer form of
    /// the initializer means a key set twice does not throw; the later value wins. "las contraseñas
    /// no coinciden" appears twice and ends as "the passwords do not match". An entry whose value
    /// equals its key, such as "ONLINE" or "BOT", still matters: it stops that text from being
    /// recorded as missing. "{}" markers must appear in the value too.
    /// </summary>
    static readonly Dictionary<string, string> _ingles = new()
    {
        ["AJUSTES"] = "SETTINGS", ["JUGAR LOCAL"] = "PLAY LOCAL", ["JUGAR ONLINE"] = "PLAY ONLINE", ["SALIR"] = "QUIT",
        ["VOLVER"] = "BACK", ["AL MENU"] = "TO MENU", ["PRINCIPAL"] = "MAIN", ["MODOS"] = "MODES", ["MODO"] = "MODE",
        ["SIGUIENTE"] = "NEXT", ["CONTINUAR"] = "CONTINUE", ["pulsa cualquier boton para continuar"] = "press any button to continue",
        ["TERMINAR"] = "FINISH", ["CERRAR"] = "CLOSE", ["ACEPTAR"] = "ACCEPT", ["NO"] = "NO", ["ENTENDIDO"] = "GOT IT",
        ["DESPUES"] = "LATER", ["ELEGIR"] = "CHOOSE", ["CAMBIAR"] = "CHANGE", ["EDITAR"] = "EDIT", ["LIMPIAR"] = "CLEAR",
        ["COPIAR"] = "COPY", ["BUSCAR"] = "SEARCH", ["VER"] = "VIEW", ["MIRAR"] = "WATCH", ["TODAS"] = "ALL",
        ["1 V 1 EN ESTA PC"] = "1 V 1 ON THIS PC", ["un cuchillo, tres vidas, un solo tiro por vez"] = "one knife, three lives, one throw at a time",
        ["reportar errores, proponer ideas y armar partidas"] = "report bugs, share ideas and set up games", ["PROXIMAMENTE"] = "COMING SOON",
        ["ARENA"] = "ARENA", ["ARENA:"] = "ARENA:", ["ALEATORIO"] = "RANDOM", ["ARENA ALEATORIA"] = "RANDOM ARENA",
        ["se sortea al empezar la partida"] = "drawn when the match starts", ["ELIGE LA ARENA"] = "PICK THE ARENA", ["BUSCAR ARENA"] = "SEARCH ARENA",
        ["NINGUNA ARENA CON ESE NOMBRE"] = "NO ARENA WITH THAT NAME", ["FAVORITOS"] = "FAVORITES", ["TODAVIA SIN FAVORITAS"] = "NO FAVORITES YET",
        ["marca la estrella de una arena para tenerla aqui"] = "star an arena to keep it here", ["REGLAS"] = "RULES", ["COMO SE JUEGA"] = "HOW TO PLAY",
        ["COMO JUGAMOS"] = "HOW WE PLAY", ["JUGADOR"] = "PLAYER", ["JUGADORES"] = "PLAYERS", ["VACIO"] = "EMPTY", ["LIBRE"] = "FREE",
        ["ASIENTO LIBRE"] = "FREE SEAT", ["PRESIONA"] = "PRESS", ["PARA UNIRTE"] = "TO JOIN", ["LISTO"] = "READY", ["DIFICULTAD"] = "DIFFICULTY",
        ["QUE TAN BUENO ES EL BOT"] = "HOW GOOD THE BOT IS", ["PONER UN BOT: QUE TAN BUENO"] = "ADD A BOT: HOW GOOD",
        ["VER PARTIDA SOLO DE BOTS"] = "WATCH A BOTS-ONLY MATCH", ["OTRA RONDA"] = "ANOTHER ROUND", ["RONDAS"] = "ROUNDS", ["PAUSA"] = "PAUSE",
        ["EN PAUSA"] = "PAUSED", ["la puso tu rival"] = "your rival paused it", ["tu rival tambien esta en pausa"] = "your rival is paused too",
        ["avisandole a tu rival..."] = "telling your rival...", ["SE CORTO LA CONEXION DE"] = "LOST CONNECTION TO",
        ["la partida sigue si vuelve"] = "the match goes on if they come back", ["SIN SEÑAL DEL SERVIDOR"] = "NO SIGNAL FROM THE SERVER",
        ["esperando al otro jugador"] = "waiting for the other player", ["ELIMINADO"] = "OUT", ["TE QUEDASTE AFUERA"] = "YOU ARE OUT",
        ["ESPERANDO"] = "WAITING", ["A cuando estes listo"] = "A when you are ready", ["B para QUITARTE el listo"] = "B to take your READY back",
        ["clic otra vez para QUITARTE el listo"] = "click again to take your READY back", ["ya no estas listo"] = "you are not ready any more",
        ["B para volver a elegir"] = "B to pick again",
        ["repites, cambias de arena o sales — si repites, la mugre del piso queda donde estaba"] = "run it back, switch arena or leave — run it back and the mess on the floor stays",
        ["PUNTOS"] = "POINTS", ["PUESTO"] = "PLACE", ["SIN PUESTO"] = "UNRANKED", ["APUÑALADAS"] = "STABS", ["COMBO"] = "COMBO",
        ["COMBO MAX"] = "MAX COMBO", ["MEJOR COMBO"] = "BEST COMBO", ["MEJOR MODO"] = "BEST MODE", ["PARTIDAS"] = "MATCHES", ["GANADAS"] = "WINS",
        ["META"] = "TARGET", ["SIN META"] = "NO TARGET", ["PTS SEMANA"] = "WEEKLY POINTS", ["TOP SEMANAL"] = "WEEKLY TOP", ["TU"] = "YOU",
        ["TU SEMANA HASTA AHORA"] = "YOUR WEEK SO FAR", ["TU MEJOR SEMANA"] = "YOUR BEST WEEK", ["TUS SEMANAS"] = "YOUR WEEKS",
        ["COMO SE SUMAN LOS PUNTOS"] = "HOW POINTS ADD UP", ["Y HASTA +250 POR COMO JUGASTE:"] = "AND UP TO +250 FOR HOW YOU PLAYED:",
        ["cuentan las partidas ONLINE en sala PUBLICA y con la sala llena"] = "only ONLINE matches in a PUBLIC room, with the room full",
        ["El combo del ranking es el mas alto que hiciste ESTA semana."] = "The ranking combo is the highest you hit THIS week.",
        ["El lunes a las 00:00 la semana vuelve a cero para todos."] = "On Monday at 00:00 the week resets for everyone.",
        ["LA TABLA ESTA EN CERO"] = "THE TABLE IS AT ZERO",
        ["Nadie jugo esta semana. El primero que haga un combo entra primero."] = "Nobody played this week. First combo takes first place.",
        ["BUSCANDO LA TABLA..."] = "LOADING THE TABLE...", ["BUSCANDO SUS NUMEROS..."] = "LOADING THEIR NUMBERS...",
        ["actualizando la lista..."] = "refreshing the list...", ["TODAVIA NO HAY JUGADORES ANOTADOS"] = "NO PLAYERS ON THE BOARD YET",
        ["los que jueguen online van a aparecer aqui, por puntos"] = "whoever plays online shows up here, by points",
        ["TODAVIA NO JUGO ONLINE"] = "HASN'T PLAYED ONLINE YET", ["juega online y aqui aparece"] = "play online and it shows up here",
        ["todavia sin partidas anotadas esta temporada"] = "no matches on the board this season", ["TODAVIA NINGUNO"] = "NONE YET",
        ["RANKING DESACTIVADO"] = "RANKING OFF", ["LA SALA PRIVADA NO PUNTUA"] = "PRIVATE ROOMS DON'T SCORE",
        ["en privado la partida NO suma ranking"] = "private matches do NOT count for the ranking",
        ["entra con tu cuenta para el ranking"] = "sign in to your account for the ranking",
        ["DATOS DE DEMOSTRACION (F1 vuelve a lo real)"] = "DEMO DATA (F1 goes back to the real thing)", ["DATOS REALES"] = "REAL DATA",
        ["ONLINE"] = "ONLINE", ["EN LINEA"] = "ONLINE", ["SALA"] = "ROOM", ["SALA DE ESPERA"] = "WAITING ROOM", ["NOMBRE DE LA SALA"] = "ROOM NAME",
        ["CODIGO DE LA SALA"] = "ROOM CODE", ["CODIGO DE SALA"] = "ROOM CODE", ["PUBLICA"] = "PUBLIC", ["PRIVADA"] = "PRIVATE", ["TIPO"] = "TYPE",
        ["PASAR LA SALA A PRIVADA"] = "MAKE THE ROOM PRIVATE", ["Esta sala es privada."] = "This room is private.",
        ["El lider de la sala cambio la sala a privada."] = "The room leader made the room private.", ["ABANDONAR LA SALA"] = "LEAVE THE ROOM",
        ["VOLVER A LA SALA"] = "BACK TO THE ROOM", ["al cerrar la sala, tu rival vuelve a su menu"] = "closing the room sends your rival back to their menu",
        ["BUSCAR PARTIDA"] = "FIND A MATCH", ["BUSCANDO PARTIDA"] = "FINDING A MATCH", ["A: buscar partida en este modo"] = "A: find a match in this mode",
        ["MAS EN COLA ESTE MODO"] = "MORE IN QUEUE FOR THIS MODE", ["ESPERA HABITUAL"] = "USUAL WAIT", ["PREPARANDO LA SALA..."] = "SETTING UP THE ROOM...",
        ["NO HAY SALAS ABIERTAS"] = "NO OPEN ROOMS",
        ["Crea una sala, o pide el codigo a un amigo y buscalo aqui."] = "Create a room, or ask a friend for the code and look it up here.",
        ["NO ENCONTRE ESA SALA"] = "COULDN'T FIND THAT ROOM",
        ["Prueba con el nombre exacto o el codigo, o crea la tuya."] = "Try the exact name or the code, or create your own.",
        ["esa sala esta llena"] = "that room is full", ["buscar por nombre o codigo"] = "search by name or code",
        ["el que te paso quien creo la partida"] = "the one from whoever created the match",
        ["el codigo lleva adentro la direccion: sirve en tu red y por internet"] = "the code carries the address: works on your network and over the internet",
        ["sirve en tu red y por internet"] = "works on your network and over the internet", ["CAMBIO DE ASIENTO"] = "SEAT SWAP",
        ["si aceptas, intercambian lugares (y equipos)"] = "if you accept, you swap places (and teams)", ["asiento cambiado"] = "seat changed",
        ["te estan guardando el asiento"] = "they are holding your seat", ["TE INVITO A SU SALA"] = "INVITED YOU TO THEIR ROOM",
        ["LO INVITASTE A TU SALA"] = "YOU INVITED THEM TO YOUR ROOM", ["INVITACION"] = "INVITE", ["INVITAR AMIGOS"] = "INVITE FRIENDS",
        ["(A) INVITAR AMIGO"] = "(A) INVITE FRIEND", ["SEGUIR JUGANDO"] = "KEEP PLAYING", ["REINICIAR LA PARTIDA"] = "RESTART THE MATCH",
        ["VOLVER A LA SALA"] = "BACK TO THE ROOM",
        ["hasta aqui llega la interfaz: los modos online se juegan cuando este el servidor"] = "this is as far as the interface goes: online modes come with the server",
        ["demo: aqui entrarias de espectador"] = "demo: you would join as a spectator here", ["demo: aqui se abre tu lista de amigos"] = "demo: your friends list opens here",
        ["AMIGO"] = "FRIEND", ["TODAVIA NO TIENES AMIGOS"] = "NO FRIENDS YET", ["todavia no tienes amigos agregados"] = "you haven't added any friends yet",
        ["los amigos llegan con el servidor"] = "friends come with the server", ["ELIMINAR DE TUS AMIGOS"] = "REMOVE FROM FRIENDS",
        ["NADIE CON ESE NOMBRE"] = "NOBODY WITH THAT NAME", ["nombre del jugador"] = "player name", ["entra a tu cuenta para agregar amigos"] = "sign in to add friends",
        ["Cuando el servidor este vivo, aqui se buscan por nombre y se aceptan solicitudes."] = "Once the server is up, you look them up by name and accept requests here.",
        ["TODAVIA NO HAY CHATS"] = "NO CHATS YET",
        ["Agrega amigos en el apartado AMIGOS: aqui hablas con ellos."] = "Add friends in the FRIENDS tab: this is where you talk to them.",
        ["escribe un mensaje..."] = "write a message...", ["todavia sin mensajes - escribele!"] = "no messages yet - say something!",
        ["todavia sin mensajes - rompe el hielo"] = "no messages yet - break the ice", ["MENSAJE NUEVO"] = "NEW MESSAGE",
        ["un amigo te escribio"] = "a friend wrote to you", ["te queda en el chat con el"] = "it stays in your chat with them", ["TU CUENTA"] = "YOUR ACCOUNT",
        ["ENTRAR"] = "SIGN IN", ["ENTRAR O CREAR CUENTA"] = "SIGN IN OR CREATE ACCOUNT", ["CERRAR SESION"] = "SIGN OUT", ["CORREO"] = "EMAIL",
        ["CONTRASEÑA"] = "PASSWORD", ["CONTRASEÑA NUEVA"] = "NEW PASSWORD", ["CONFIRMA LA CONTRASEÑA"] = "CONFIRM THE PASSWORD",
        ["CAMBIAR LA CONTRASEÑA"] = "CHANGE THE PASSWORD", ["OLVIDE MI CONTRASEÑA"] = "I FORGOT MY PASSWORD", ["CODIGO DEL CORREO"] = "CODE FROM THE EMAIL",
        ["el codigo son 6 numeros"] = "the code is 6 digits", ["los 6 numeros"] = "the 6 digits",
        ["un codigo de 6 numeros (vale 15 minutos)"] = "a 6-digit code (good for 15 minutes)", ["escribe tu correo arriba primero"] = "write your email above first",
        ["la contraseña nueva: minimo 6"] = "the new password: 6 or more", ["las contraseñas no coinciden"] = "the passwords don't match",
        ["no coinciden todavia"] = "they don't match yet", ["contraseña cambiada: entra con la nueva"] = "password changed: sign in with the new one",
        ["LISTO: la sesion esta abierta"] = "DONE: you are signed in", ["NOMBRE"] = "NAME", ["TU NOMBRE"] = "YOUR NAME", ["click para escribir"] = "click to type",
        ["El nombre se puede cambiar UNA vez por semana."] = "The name can be changed ONCE a week.",
        ["El proximo cambio queda libre cada lunes."] = "The next change unlocks every Monday.",
        ["Elige bien: asi te van a ver tus amigos y el ranking."] = "Choose well: this is how your friends and the ranking see you.",
        ["prueba con otro nombre (minimo 2 letras)"] = "try another name (2 letters or more)", ["prueba con menos letras"] = "try fewer letters",
        ["DEJAR COMO ESTABA"] = "LEAVE IT AS IT WAS", ["no acepto el cambio"] = "the change was refused", ["ACTIVA EL JUEGO"] = "ACTIVATE THE GAME",
        ["escribe la llave que te dieron; despues entras o creas tu cuenta, y a jugar"] = "type the key you were given; then sign in or create your account, and play",
        ["TU LLAVE"] = "YOUR KEY", ["escribela o pegala con CTRL+V"] = "type it or paste it with CTRL+V",
        ["¿YA CANJEASTE TU LLAVE EN UNA CUENTA?"] = "ALREADY REDEEMED YOUR KEY IN AN ACCOUNT?", ["hablando con el servidor..."] = "talking to the server...",
        ["Escribe o pega tu llave  |  ENTER o A para continuar"] = "Type or paste your key  |  ENTER or A to continue", ["LLAVE VALIDA"] = "VALID KEY",
        ["ahora tu cuenta: la llave queda guardada en ella y te sigue a cualquier PC"] = "now your account: the key is stored in it and follows you to any PC",
        ["¿TIENES CUENTA?"] = "DO YOU HAVE AN ACCOUNT?", ["SI, ENTRAR"] = "YES, SIGN IN", ["NO, CREAR UNA"] = "NO, CREATE ONE",
        ["Izquierda / derecha para elegir  |  ENTER o A para seguir  |  ESC o B para volver"] = "Left / right to choose  |  ENTER or A to continue  |  ESC or B to go back",
        ["ENTRA CON TU CUENTA"] = "SIGN IN WITH YOUR ACCOUNT",
        ["la llave se canjea en esta cuenta apenas entres"] = "the key gets redeemed in this account as soon as you sign in",
        ["tu llave ya esta en la cuenta: con entrar alcanza"] = "your key is already in the account: signing in is enough",
        ["TU CUENTA"] = "YOUR ACCOUNT", ["OLVIDE MI CONTRASEÑA"] = "I FORGOT MY PASSWORD",
        ["TAB cambia de campo  |  ENTER o A para entrar  |  ESC o B para volver"] = "TAB switches field  |  ENTER or A to sign in  |  ESC or B to go back",
        ["TAB cambia de campo  |  ENTER o A para seguir  |  ESC o B para volver"] = "TAB switches field  |  ENTER or A to continue  |  ESC or B to go back",
        ["esa cuenta no tiene llave: vuelve y escribe la tuya"] = "that account has no key: go back and type yours",
        ["RECUPERAR LA CONTRASEÑA"] = "RECOVER YOUR PASSWORD",
        ["te mandamos un codigo al correo: escribelo y elige una contraseña nueva"] = "we sent a code to your email: type it and choose a new password",
        ["escribe tu correo y te mandamos un codigo"] = "type your email and we will send you a code", ["MANDAR CODIGO"] = "SEND CODE", ["CODIGO"] = "CODE",
        ["CONTRASEÑA NUEVA"] = "NEW PASSWORD", ["CAMBIARLA"] = "CHANGE IT", ["contraseña cambiada: entra con la nueva"] = "password changed: sign in with the new one",
        ["CREA TU CUENTA"] = "CREATE YOUR ACCOUNT",
        ["con tu correo y una contraseña; la llave queda guardada en la cuenta"] = "with your email and a password; the key is stored in the account",
        ["TU CUENTA NUEVA"] = "YOUR NEW ACCOUNT", ["REPITE LA CONTRASEÑA"] = "REPEAT THE PASSWORD", ["escribe un correo valido"] = "type a valid email",
        ["la contraseña necesita al menos 4 caracteres"] = "the password needs at least 4 characters", ["las contraseñas no coinciden"] = "the passwords do not match",
        ["¿COMO TE LLAMAS EN LA ARENA?"] = "WHAT IS YOUR NAME IN THE ARENA?",
        ["es el nombre que van a ver tus rivales y el ranking; hasta 10 letras, unico"] = "the name your rivals and the ranking will see; up to 10 letters, unique",
        ["TU NOMBRE DE JUEGO"] = "YOUR GAME NAME", ["CREAR CUENTA"] = "CREATE ACCOUNT",
        ["letras y numeros, sin espacios raros; se puede cambiar mas adelante"] = "letters and numbers, no odd spaces; you can change it later",
        ["ENTER o A para crear la cuenta  |  ESC o B para volver"] = "ENTER or A to create the account  |  ESC or B to go back",
        ["LISTO, A JUGAR"] = "DONE, GO PLAY", ["bienvenido"] = "welcome",
        ["Esa llave ya esta canjeada en una cuenta: entra con esa cuenta."] = "That key is already redeemed in an account: sign in with that account.",
        ["TU LLAVE VIVE EN"] = "YOUR KEY LIVES IN", ["CANJEAR"] = "REDEEM", ["Canjeando la llave..."] = "Redeeming the key...",
        ["con la llave se abren todas"] = "the key opens them all",
        ["la llave se canjea una vez en tu cuenta y te sigue a cualquier PC"] = "the key is redeemed once into your account and follows you to any PC",
        ["escribela o pegala con CTRL+V - queda en tu cuenta para siempre"] = "type it or paste it with CTRL+V - it stays in your account forever",
        ["escribela o pegala con CTRL+V - se canjea al entrar o crear tu cuenta"] = "type it or paste it with CTRL+V - it is redeemed when you sign in or create your account",
        ["Para canjear la llave primero entra con tu cuenta (o creala)."] = "To redeem the key, sign in first (or create your account).",
        ["PASO 1 - TU CUENTA"] = "STEP 1 - YOUR ACCOUNT", ["PASO 2 - TU LLAVE"] = "STEP 2 - YOUR KEY", ["Activala una vez: con tu"] = "Activate it once: with your",
        ["correo y tu contraseña,"] = "email and your password,", ["te sigue a cualquier PC."] = "it follows you to any PC.", ["ALTERNATIVA"] = "ALTERNATIVE",
        ["CONTROLES"] = "CONTROLS", ["PROBADOR DE CONTROLES"] = "CONTROLLER TESTER",
        ["Presiona la tecla o el boton que quieras usar.  ESC cancela."] = "Press the key or button you want to use.  ESC cancels.",
        ["Suelta los sticks: los dos puntos tienen que quedar en el centro del circulo."] = "Let go of the sticks: both dots should sit in the middle of the circle.",
        ["No veo ningun control conectado."] = "I don't see a controller plugged in.",
        ["No veo ningun mando conectado. Igual puedes dejarlo configurado."] = "I don't see a controller plugged in. You can still set it up.",
        ["Apenas enchufes uno, esta pantalla lo toma sola."] = "As soon as you plug one in, this screen picks it up.",
        ["Enchufa un control de Xbox y vuelve a entrar."] = "Plug in an Xbox controller and come back in.",
        ["Hace falta al menos un control"] = "You need at least one controller",
        ["Con un solo control, el jugador 1 juega con teclado y mouse."] = "With one controller, player 1 uses keyboard and mouse.",
        ["W/S o mouse para moverte  |  ENTER o A para elegir"] = "W/S or mouse to move  |  ENTER or A to choose",
        ["Stick o WASD para moverte  |  A o ENTER para poner la letra  |  B o ESC para volver"] = "Stick or WASD to move  |  A or ENTER to type the letter  |  B or ESC to go back",
        ["LB y RB cambian de apartado  |  abajo o A para entrar  |  arriba para volver a las pestañas"] = "LB and RB switch tabs  |  down or A to enter  |  up to go back to the tabs",
        ["estas editando tu personaje  -  B, P o el boton LISTO para volver"] = "you are editing your character  -  B, P or the READY button to go back",
        ["ESC o B para volver"] = "ESC or B to go back", ["ESC o B para volver al menu"] = "ESC or B to go back to the menu",
        ["ESC para volver al menu"] = "ESC to go back to the menu", ["ESC o B para salir de la sala"] = "ESC or B to leave the room",
        ["ENTER o A para actualizar"] = "ENTER or A to update", ["ENTER o A para actualizar  |  ESC o B para seguir"] = "ENTER or A to update  |  ESC or B to carry on",
        ["Escribe o pega tu llave  |  ENTER o A para canjear  |  ESC o B para volver"] = "Type or paste your key  |  ENTER or A to redeem  |  ESC or B to go back",
        ["Escribe o pega tu llave  |  ENTER o A: seguir a la cuenta  |  ESC o B para volver"] = "Type or paste your key  |  ENTER or A: on to the account  |  ESC or B to go back",
        ["TU CONEXION"] = "YOUR CONNECTION",
        ["Le estamos preguntando a internet como te ve desde afuera."] = "We are asking the internet how it sees you from outside.",
        ["Revisando..."] = "Checking...", ["HAY UNA VERSION NUEVA"] = "THERE IS A NEW VERSION", ["HAY QUE ACTUALIZAR"] = "YOU NEED TO UPDATE",
        ["ACTUALIZAR AHORA"] = "UPDATE NOW",
        ["Puedes seguir jugando con esta, pero la nueva trae mejoras."] = "You can keep playing this one, but the new one brings improvements.",
        ["Con la version vieja no se puede jugar online: los dos tienen que tener la misma."] = "You can't play online on the old version: you both need the same one.",
        ["la nueva"] = "the new one", ["INSTALAR Y JUGAR"] = "INSTALL AND PLAY", ["JUGAR SIN INSTALAR"] = "PLAY WITHOUT INSTALLING", ["Instalando..."] = "Installing...",
        ["Se instala en tu carpeta de usuario. No pide permisos de administrador"] = "It installs in your user folder. No administrator permissions needed",
        ["y no toca nada del sistema."] = "and it doesn't touch anything in the system.", ["No encontre PNG en esa carpeta."] = "No PNGs found in that folder.",
        ["  -  clic para abrirlo"] = "  -  click to open it",
        ["¿TODAVIA SIN LLAVE?  PIDELA GRATIS EN EL DISCORD"] = "NO KEY YET?  ASK FOR ONE FREE ON DISCORD", ["otra vez"] = "again",
        ["1v1, 3 vidas, 3 rondas:"] = "1v1, 3 lives, 3 rounds:", ["pelea a muerte con cuchillos."] = "a knife fight to the death.",
        ["1v3, todos contra todos, 1 ronda:"] = "1v3, everyone for themselves, 1 round:", ["locura total."] = "total chaos.",
        ["Pelea con tu duo para vencer al"] = "Fight with your duo to beat the", ["equipo rival, por tiempo:"] = "rival team, on the clock:",
        ["la cooperacion es la clave."] = "teamwork is everything.", ["El modo mas loco: en equipos de 3,"] = "The wildest mode: teams of 3,",
        ["por tiempo. Ni se explicarlo,"] = "on the clock. Cannot explain it,", ["tu juegalo."] = "just play it.",
        ["Pelea con tu equipo para derrotar"] = "Fight with your team to beat the", ["al rival: aqui ganan los goles"] = "rival: goals and teamwork",
        ["y la cooperacion."] = "are what win here.", ["1v3, por tiempo, una sola puñalada:"] = "1v3, on the clock, one single stab:",
        ["la habilidad lo es todo."] = "skill is everything.", ["Ponte tryhard."] = "Go tryhard.", ["GANADOR "] = "WINNER ", ["PERDEDOR "] = "LOSER ",
        ["EN LA SALA, LIBRE"] = "IN A ROOM, FREE", ["EN PARTIDA - RONDAS"] = "IN A MATCH - ROUNDS", ["EN EL MENU"] = "IN THE MENU",
        ["ESPERANDO AL OTRO JUGADOR"] = "WAITING FOR THE OTHER PLAYER", ["tienes"] = "you have", ["mensajes sin leer"] = "unread messages",
        ["cambiando de asiento..."] = "changing seat...", ["le mandaste solicitud de amistad a"] = "you sent a friend request to", ["si"] = "if",
        ["existe, le llego"] = "exists, it got there", ["BUSCANDO"] = "SEARCHING", ["SALAS"] = "ROOMS", ["CODIGO"] = "CODE", ["FALTA"] = "NEED",
        ["codigo"] = "code", ["copiado"] = "copied", ["le pediste el puesto a"] = "you asked for the seat from", ["el bot ahora es"] = "the bot is now",
        ["es el nuevo master"] = "is the new master", ["expulsaste a"] = "you kicked", ["PUEDES CAMBIAR DE PUESTO EN"] = "YOU CAN SWAP SEAT IN",
        ["quiere tu asiento"] = "wants your seat", ["arena:"] = "arena:", ["ORDENADO POR"] = "SORTED BY", ["PAGINA"] = "PAGE", ["eliminaste a"] = "you removed",
        ["de tus amigos"] = "from your friends", ["RESULTADOS"] = "RESULTS", ["JUGADOS RECIENTEMENTE"] = "RECENTLY PLAYED", ["ahora es tu amigo"] = "is now your friend",
        ["solicitud mandada a"] = "request sent to", ["demo: se le mandaria solicitud a"] = "demo: a request would go to", ["VECES"] = "TIMES", ["MS"] = "MS",
        ["CONTROL"] = "CONTROLLER", ["TECLADO"] = "KEYBOARD", ["ESPERANDO A LOS DEMAS"] = "WAITING FOR THE OTHERS", ["desenchufado"] = "unplugged",
        ["tienes la"] = "you have", ["y esta la"] = "and the new one is", ["Se va a copiar en"] = "It will be copied to", ["PASILLOS"] = "HALLWAYS",
        ["COLUMNAS"] = "COLUMNS", ["CRUCE"] = "CROSSROADS", ["CARCELES"] = "CELLS", ["CANCHA"] = "PITCH", ["CANCHA NUEVA"] = "NEW PITCH",
        ["  (MASTER)"] = "  (MASTER)", [" (demo)"] = " (demo)", ["(del pasado)"] = "(from the past)", ["(la maneja el monitor)"] = "(the monitor decides)",
        ["(vieja que llega tarde)"] = "(an old one arriving late)", ["% VICT"] = "WIN RATE", ["1 MINUTO, POR RONDAS (fijo)"] = "1 MINUTE, PER ROUND (fixed)",
        ["1v1 a 3 vidas, el duelo de siempre"] = "1v1 to 3 lives, the classic duel",
        ["3 contra 3, a 3 goles o el que gana a los 5 minutos"] = "3 against 3, first to 3 goals or whoever leads at 5 minutes",
        ["3 GOLES O 5 MINUTOS"] = "3 GOALS OR 5 MINUTES", ["3 VIDAS"] = "3 LIVES", ["3 VIDAS - ULTIMO VIVO"] = "3 LIVES - LAST ONE ALIVE",
        ["4 jugadores, 2 minutos, el equipo que mas apuñala gana"] = "4 players, 2 minutes, the team that stabs most wins",
        ["4 jugadores, mueres de un toque, rondas contra reloj, gana el de mas puntos"] = "4 players, one touch and you are out, rounds against the clock, most points wins",
        ["5 MAPAS - UN TOQUE Y AFUERA"] = "5 ARENAS - ONE TOUCH AND YOU ARE OUT",
        ["6 jugadores, 2 minutos, el equipo que mas apuñala gana"] = "6 players, 2 minutes, the team that stabs most wins",
        ["A: buscar partida  -  LB/RB: tabla"] = "A: find a match  -  LB/RB: table", ["A: escribir  -  B: volver"] = "A: type  -  B: back",
        ["A: listo  -  X: copiar codigo  -  ESC: salir"] = "A: ready  -  X: copy code  -  ESC: quit", ["ABAJO"] = "DOWN",
        ["abierta a todos, suma ranking"] = "open to everyone, counts for the ranking", ["Acceso directo en el escritorio"] = "Shortcut on the desktop",
        ["Acceso en el menu de inicio"] = "Entry in the start menu", ["ACEPTAR (A)    NO (X)"] = "ACCEPT (A)    NO (X)", ["ACEPTAR / INVITAR"] = "ACCEPT / INVITE",
        ["ACTIVAR CON MI LLAVE"] = "ACTIVATE WITH MY KEY", ["ACTUALIZAR"] = "REFRESH", ["AGREGAR A AMIGOS"] = "ADD AS FRIEND", ["ahi te espero"] = "see you there",
        ["ALT DER"] = "RIGHT ALT", ["ALT IZQ"] = "LEFT ALT", ["Anfitrion"] = "Host", ["ANFITRION"] = "HOST", ["APAGADA"] = "OFF", ["APAGADO"] = "OFF",
        ["APRETA UNA..."] = "PRESS ONE...", ["APUÑALA ESPALDAS DE LA SEMANA"] = "BACKSTABBER OF THE WEEK",
        ["aqui va a estar el mejor de la semana"] = "the best of the week goes here", ["ARRIBA"] = "UP", ["ARTISTA DEL TIRO LEJANO"] = "ARTIST OF THE LONG SHOT",
        ["AVISAR SOLICITUDES"] = "FRIEND REQUEST ALERTS", ["AYER"] = "YESTERDAY", ["AYUDA DE PUNTERIA"] = "AIM ASSIST",
        ["Bajando la version nueva..."] = "Downloading the new version...", ["BORRO AL ARQUERO!"] = "WIPED THE KEEPER OUT!", ["BOT"] = "BOT",
        ["bot retirado"] = "bot removed", ["buscando a tus amigos..."] = "looking for your friends...", ["Buscando la sala..."] = "Looking for the room...",
        ["Buscando tu direccion..."] = "Looking for your address...", ["CAMBIAR PUESTO"] = "SWAP SEAT", ["CAMBIAR SU ASPECTO"] = "CHANGE ITS LOOK",
        ["CAMBIAR SU DIFICULTAD"] = "CHANGE ITS DIFFICULTY", ["CAMBIARLA"] = "CHANGE IT", ["CAMINAR ABAJO"] = "WALK DOWN", ["CAMINAR ARRIBA"] = "WALK UP",
        ["CAMINAR DERECHA"] = "WALK RIGHT", ["CAMINAR IZQUIERDA"] = "WALK LEFT", ["CAMPEON DEL FILO"] = "CHAMPION OF THE BLADE", ["CANCELAR"] = "CANCEL",
        ["CANCELAR BUSQUEDA"] = "CANCEL SEARCH", ["CAPITAN CUCHILLO EN PERSONA"] = "CAPTAIN KNIFE HIMSELF", ["CERRAR LA SALA"] = "CLOSE THE ROOM",
        ["CHATS *"] = "CHATS *", ["CLIC DER"] = "RIGHT CLICK", ["clic en un modo para buscar partida"] = "click a mode to look for a match",
        ["CLIC IZQ"] = "LEFT CLICK", ["CLIC RUEDA"] = "WHEEL CLICK", ["COMO PUNTUAR"] = "HOW SCORING WORKS", ["COMPLETA"] = "FULLSCREEN",
        ["CON AMIGOS - NO SUMA PUNTOS"] = "WITH FRIENDS - NO POINTS",
        ["Con CGNAT no hay puerto propio que abrir: haria falta un servidor intermedio."] = "With CGNAT there is no port of your own to open: it would need a relay server.",
        ["Con NAT simetrico hay que abrir el 7777 a mano, o usar un servidor intermedio."] = "With symmetric NAT you have to open 7777 by hand, or use a relay server.",
        ["CONECTADO"] = "CONNECTED", ["CONFIGURAR TECLAS Y MANDO"] = "SET UP CONTROLS", ["CONFIRMAR"] = "CONFIRM", ["Control"] = "Controller",
        ["COPIAR CODIGO"] = "COPY CODE", ["Creando la sala..."] = "Creating the room...", ["CREAR CUENTA"] = "CREATE ACCOUNT",
        ["CREAR LA CUENTA"] = "CREATE THE ACCOUNT", ["CREAR LA SALA"] = "CREATE THE ROOM", ["CREAR Y ENTRAR"] = "CREATE AND JOIN",
        ["CRT: COLOR CORRIDO"] = "CRT: COLOR BLEED", ["CRT: CURVATURA"] = "CRT: CURVATURE", ["CRT: DE FABRICA"] = "CRT: DEFAULTS",
        ["CRT: ESQUINAS"] = "CRT: CORNERS", ["CRT: LINEAS"] = "CRT: SCANLINES", ["CRT: RAYITA"] = "CRT: FLICKER LINE", ["CTRL DER"] = "RIGHT CTRL",
        ["CTRL IZQ"] = "LEFT CTRL", ["CUENTA"] = "ACCOUNT", ["DASH"] = "DASH", ["DE ZURDA Y AL PALO!"] = "LEFT FOOT, OFF THE POST!",
        ["DEPREDADOR DE LA ARENA"] = "PREDATOR OF THE ARENA", ["DERECHA"] = "RIGHT", ["DERECHO"] = "RIGHT", ["DESCONECTADO"] = "DISCONNECTED",
        ["DESEMPATE"] = "TIEBREAK", ["DIFICIL"] = "HARD", ["DOCTOR EN PUÑALADAS"] = "DOCTOR OF STAB WOUNDS", ["EFECTOS DE SONIDO"] = "SOUND EFFECTS",
        ["El anfitrion cerro la sala"] = "The host closed the room", ["EL ARQUERO NI LA VIO!"] = "THE KEEPER NEVER SAW IT!", ["EL BISTURI"] = "THE SCALPEL",
        ["el bot cambio de aspecto"] = "the bot changed its look", ["el buscador de jugadores llega con el servidor"] = "the player search comes with the server",
        ["EL CARNICERO SEMANAL"] = "BUTCHER OF THE WEEK", ["EL CHEF"] = "THE CHEF", ["EL CIRUJANO"] = "THE SURGEON",
        ["EL COBRADOR DE ESPALDAS"] = "THE BACKSTAB COLLECTOR", ["el codigo no es"] = "wrong code", ["el codigo vencio: pide uno nuevo"] = "the code expired: ask for a new one",
        ["EL COLECCIONISTA DE COMBOS"] = "THE COMBO COLLECTOR", ["EL ESCALOFRIO DE LA SEMANA"] = "THE CHILL OF THE WEEK", ["EL HALCON"] = "THE HAWK",
        ["EL MEJOR TIRANDO CUCHILLOS"] = "THE BEST KNIFE THROWER", ["EL PATRON"] = "THE BOSS", ["EL QUE NUNCA FALLA"] = "THE ONE WHO NEVER MISSES",
        ["EL RAYO CON MANGO"] = "LIGHTNING WITH A HANDLE", ["EL RELOJERO"] = "THE WATCHMAKER", ["EL REY DEL PUÑAL"] = "THE KNIFE KING", ["EL SASTRE"] = "THE TAILOR",
        ["El servidor no acepto la llave."] = "The server did not accept the key.", ["el servidor no contesta: prueba de nuevo"] = "the server is not answering: try again",
        ["El servidor no dijo de donde bajarlo."] = "The server did not say where to download it.",
        ["el servidor no entendio el pedido"] = "the server did not understand the request", ["EL SILENCIOSO QUE MAS DUELE"] = "THE QUIET ONE THAT HURTS MOST",
        ["el stick izquierdo NO esta en el centro"] = "the left stick is NOT centered", ["EL TERROR DE LAS ESPALDAS"] = "TERROR OF THE BACKSTAB",
        ["EL VECINO MAS PELIGROSO"] = "THE MOST DANGEROUS NEIGHBOR", ["ELIMINAR"] = "REMOVE", ["EMPEZAR"] = "START", ["en reposo, todo bien"] = "at rest, all good",
        ["ENTER busca  -  ESC deja de escribir"] = "ENTER searches  -  ESC stops typing", ["ENTER o ESC terminan"] = "ENTER or ESC finish",
        ["ENTER sigue  -  ESC deja de escribir"] = "ENTER continues  -  ESC stops typing",
        ["ENTER: mandar  -  A: escribir con el mando  -  ESC o B: volver"] = "ENTER: send  -  A: type with the pad  -  ESC or B: back",
        ["ENTER: mandar  -  ESC: dejar de escribir  -  demo: el amigo contesta solo"] = "ENTER: send  -  ESC: stop typing  -  demo: your friend replies on their own",
        ["entra con tu cuenta para ver a tus amigos"] = "sign in to see your friends", ["ENTREGAR EL MASTER"] = "HAND OVER THE MASTER",
        ["EQUIPO AZUL"] = "BLUE TEAM", ["EQUIPO FUCSIA"] = "PINK TEAM", ["Esa llave fue dada de baja."] = "That key was revoked.",
        ["Esa llave no existe. Revisa que este bien escrita."] = "That key does not exist. Check the spelling.",
        ["esa llave ya esta canjeada en otra cuenta"] = "that key is already redeemed on another account",
        ["Esa llave ya se esta usando en otra PC."] = "That key is already in use on another PC.", ["ESC o B: cancelar la busqueda"] = "ESC or B: cancel the search",
        ["Escribe tu llave para poder jugar online."] = "Type your key to play online.", ["escribe un correo valido"] = "type a valid email",
        ["ese nombre no sirve"] = "that name will not do", ["ese nombre ya lo tiene otro jugador: elige otro"] = "another player already has that name: pick another",
        ["ESE PIBE ES DE OTRO PLANETA!"] = "THAT KID IS FROM ANOTHER PLANET!", ["ESPACIO"] = "SPACE", ["Esperando a tu rival"] = "Waiting for your rival",
        ["ESTRELLA DEL APUÑALAMIENTO"] = "STABBING STAR", ["EXPULSAR"] = "KICK", ["FACIL"] = "EASY", ["FALTA LISTO"] = "NOT READY",
        ["flechas: campo  -  A: escribir  -  ESC: volver"] = "arrows: field  -  A: type  -  ESC: back",
        ["flechas: campo y opcion  -  A: crear"] = "arrows: field and option  -  A: create",
        ["flechas: charla  -  A: abrir  -  ESC: volver"] = "arrows: chat  -  A: open  -  ESC: back",
        ["flechas: mover  -  A: aceptar o invitar  -  X: rechazar"] = "arrows: move  -  A: accept or invite  -  X: reject",
        ["flechas: mover  -  A: los iconos  -  B: volver a la lista"] = "arrows: move  -  A: the icons  -  B: back to the list",
        ["flechas: sala  -  LB/RB: filtro  -  A: entrar"] = "arrows: room  -  LB/RB: filter  -  A: join", ["FRANCOTIRADOR DE CUCHILLOS"] = "KNIFE SNIPER",
        ["FUTBOL"] = "SOCCER", ["EQUIPOS"] = "TEAMS", ["G O O O L"] = "G O O O A L", ["GANA EL AZUL"] = "BLUE WINS", ["GANA EL EQUIPO AZUL"] = "THE BLUE TEAM WINS",
        ["GANA EL EQUIPO FUCSIA"] = "THE PINK TEAM WINS", ["GANA EL FUCSIA"] = "PINK WINS", ["GERENTE GENERAL DEL PUÑAL"] = "GENERAL MANAGER OF THE BLADE",
        ["GG la ultima, casi me la das"] = "GG that last one, you almost had me", ["GOLAZO DE MITAD DE CANCHA!"] = "SCREAMER FROM MIDFIELD!", ["GOLES"] = "GOALS",
        ["HABLANDO CON EL SERVIDOR..."] = "TALKING TO THE SERVER...", ["HACE 2 H"] = "2 HOURS AGO", ["HACE 3 DIAS"] = "3 DAYS AGO", ["HACE 5 MIN"] = "5 MINUTES AGO",
        ["hace falta una llave para crear la cuenta"] = "you need a key to create the account",
        ["hace falta una llave valida para crear la cuenta"] = "you need a valid key to create the account", ["HACER PRIVADA"] = "MAKE IT PRIVATE",
        ["HACER PUBLICA"] = "MAKE IT PUBLIC", ["Hay un solo control: el jugador 1 va con teclado y mouse."] = "Only one controller: player 1 uses keyboard and mouse.",
        ["IMPARABLE!"] = "UNSTOPPABLE!", ["INSANO"] = "INSANE", ["INVITADO"] = "GUEST", ["INVITAR"] = "INVITE", ["IZQUIERDA"] = "LEFT", ["IZQUIERDO"] = "LEFT",
        ["jaja va"] = "haha sure", ["Jugador"] = "Player", ["JUGADOR 1"] = "PLAYER 1", ["JUGADOR 2"] = "PLAYER 2", ["jugamos otra?"] = "another one?",
        ["JUGARON JUNTOS"] = "PLAYED TOGETHER", ["LA CLAVO EN EL ANGULO!"] = "TOP CORNER, NAILED IT!",
        ["la contraseña necesita al menos 4 caracteres"] = "the password needs at least 4 characters",
        ["la contraseña no es (o es muy corta)"] = "wrong password (or too short)", ["LA MAQUINA DE APUÑALAR"] = "THE STABBING MACHINE",
        ["La sala existe pero el anfitrion no contesta. Que la cree de nuevo"] = "The room exists but the host is not answering. Ask them to create it again",
        ["la sesion se vencio: entra de nuevo"] = "your session expired: sign in again", ["la tarjeta muestra al amigo resaltado"] = "the card shows the highlighted friend",
        ["LANZACUCHILLOS PROFESIONAL"] = "PROFESSIONAL KNIFE THROWER", ["LANZAR"] = "THROW", ["LANZAR EL CUCHILLO"] = "THROW THE KNIFE",
        ["LB/RB: tabla  -  arriba/abajo: recorrer  -  RT: ordenar  -  Y: tu personaje"] = "LB/RB: table  -  up/down: scroll  -  RT: sort  -  Y: your character",
        ["listo, arma la sala"] = "ok, set up the room", ["listo, entro"] = "ok, joining", ["Machete"] = "Machete", ["MAESTRO DEL FILO"] = "MASTER OF THE BLADE",
        ["MAGO SIN TRUCO"] = "WIZARD WITH NO TRICKS", ["mañana a las 9 va de nuevo"] = "tomorrow at 9 we go again",
        ["MANDO PLAYSTATION"] = "PLAYSTATION CONTROLLER", ["MANDO XBOX"] = "XBOX CONTROLLER", ["MAX 500"] = "MAX 500", ["MEJOR COMBO ALCANZADO"] = "BEST COMBO",
        ["MEJOR PUESTO ALCANZADO"] = "BEST PLACE", ["MEJOR PUNTUACION OBTENIDA"] = "BEST SCORE", ["MIRAR SALAS"] = "BROWSE ROOMS", ["MODO DE PANTALLA"] = "SCREEN MODE",
        ["MUSICA"] = "MUSIC",
        ["Ningun servidor contesto. Puede ser un firewall o que no haya internet."] = "No server answered. It may be a firewall, or no internet at all.",
        ["NINJA MAYOR"] = "HEAD NINJA", ["No encontre esa sala"] = "Could not find that room",
        ["No hay ningun control conectado. Enchufa al menos uno."] = "No controller connected. Plug at least one in.",
        ["no hay ninguna cuenta con ese correo: crea una"] = "there is no account with that email: create one", ["no hay red"] = "no network",
        ["No pude averiguar tu direccion publica"] = "Could not find your public address", ["no pude averiguarla"] = "could not find it",
        ["NO PUDE AVERIGUARLO"] = "COULD NOT FIND OUT", ["No pude hablar con el servidor. Revisa la conexion."] = "Could not talk to the server. Check your connection.",
        ["no pude llegar al servidor: revisa tu internet"] = "could not reach the server: check your internet",
        ["No pude llegar al servidor. Revisa tu internet."] = "Could not reach the server. Check your internet.",
        ["no volver a mostrar este aviso"] = "do not show this again", ["no volvio"] = "never came back", ["NORMAL"] = "NORMAL", ["ORDENAR POR"] = "SORT BY",
        ["OTRA MAS Y NOS VAMOS!"] = "ONE MORE AND WE ARE OFF!", ["P. AMIGOS"] = "FRIENDS RANK", ["P. MUNDIAL"] = "WORLD RANK",
        ["PARA ENMARCAR ESE GOL!"] = "THAT GOAL BELONGS IN A FRAME!", ["PARRY"] = "PARRY", ["pasa el codigo de la sala"] = "share the room code",
        ["PEDIR EL PUESTO"] = "ASK FOR THE SEAT", ["PERDEDORES"] = "LOSERS", ["PONELE EL NOMBRE A LA JUGADA!"] = "GIVE THAT PLAY A NAME!", ["PONER UN BOT"] = "ADD A BOT",
        ["OTRA PINTA"] = "NEW LOOK", ["GUARDAR NOMBRES"] = "SAVE NAME", ["GUARDADO"] = "SAVED", ["BORRAR DE LA LISTA"] = "DELETE FROM THE LIST", ["SI"] = "YES",
        ["NOMBRES GUARDADOS"] = "SAVED NAMES", ["Sin nombres guardados"] = "No saved names yet", ["MOVERTE ENTRE CARTAS"] = "MOVE BETWEEN CARDS",
        ["SALIR DE LA CARTA"] = "LEAVE THE CARD", ["EL MAPA"] = "THE MAP", ["CAMBIAR MAPA"] = "CHANGE MAP", ["RETROCEDER"] = "BACK", ["CAMBIAR DE MODO"] = "SWITCH MODE",
        ["por cada apuñalada (toque)"] = "for each stab (touch)", ["por cada gol (en futbol)"] = "for each goal (in soccer)",
        ["por cada nivel de tu MEJOR combo"] = "for each level of your BEST combo", ["por JUGAR la partida (ganes o pierdas)"] = "for PLAYING the match (win or lose)",
        ["por la VICTORIA"] = "for the WIN", ["por partida: jugar bien vale mas que jugar mucho"] = "per match: playing well beats playing a lot",
        ["POR TIEMPO - REAPARECES A LOS 3S"] = "TIMED - YOU RESPAWN AFTER 3S", ["PRACTICA"] = "PRACTICE", ["PRENDIDA"] = "ON", ["PRENDIDO"] = "ON",
        ["Preparando la sala..."] = "Getting the room ready...", ["PRIVADA - SIN RANKING"] = "PRIVATE - NO RANKING", ["PROBAR CONTROLES"] = "TEST CONTROLLERS",
        ["PROFESOR DE ANATOMIA"] = "PROFESSOR OF ANATOMY", ["PTS TOTALES"] = "TOTAL POINTS", ["Publicando la sala..."] = "Publishing the room...",
        ["PUNTA FINA"] = "FINE POINT", ["PUNTERO DE LA SEMANA"] = "LEADER OF THE WEEK", ["que onda!"] = "hey! ", ["QUEDARME"] = "STAY",
        ["quien manda, mouse o mando"] = "who is in charge, mouse or pad", ["QUITAR EL BOT"] = "REMOVE THE BOT", ["RANKING"] = "RANKING",
        ["RANKING DE AMIGOS"] = "FRIENDS RANKING", ["RESOLUCION"] = "RESOLUTION", ["Rival"] = "Rival", ["RIVAL"] = "RIVAL", ["RONDAS GANADAS"] = "ROUNDS WON",
        ["Sala encontrada, conectando..."] = "Room found, connecting...", ["Sala encontrada, tocando la puerta..."] = "Room found, knocking on the door...",
        ["SALA PRIVADA"] = "PRIVATE ROOM", ["SALIR DE LA SALA"] = "LEAVE THE ROOM", ["SAMURAI DE OCASION"] = "PART-TIME SAMURAI",
        ["se fue eliminado"] = "left after being knocked out", ["SE FUE UN JUGADOR: NO HAY REVANCHA"] = "A PLAYER LEFT: NO REMATCH",
        ["Se perdio la conexion con el anfitrion"] = "Lost the connection with the host", ["SE VISTIO DE GOLEADOR!"] = "SUITED UP AS A STRIKER!",
        ["SENSIBILIDAD DEL JOYSTICK"] = "STICK SENSITIVITY", ["SER EL PRIMERO"] = "BE THE FIRST", ["SHIFT DER"] = "RIGHT SHIFT", ["SHIFT IZQ"] = "LEFT SHIFT",
        ["SI"] = "YES", ["SI (CGNAT)"] = "YES (CGNAT)", ["SIN BORDES"] = "BORDERLESS", ["sin ranking"] = "no ranking", ["sin sesion"] = "not signed in",
        ["sticks para moverte y apuntar  |  RT lanza  |  LT es el dash  |  LB es el parry"] = "sticks to move and aim  |  RT throws  |  LT is the dash  |  LB is the parry",
        ["SUBCAMPEON DEL MUNDO"] = "WORLD RUNNER-UP", ["SUPERV."] = "SURVIVAL", ["Te expulsaron de la sala"] = "You were kicked from the room",
        ["te paso el codigo: K7RQ2"] = "here is the code: K7RQ2", ["TEC -"] = "NUM -", ["TEC +"] = "NUM +", ["TEC ENTER"] = "NUM ENTER",
        ["Teclado + mouse"] = "Keyboard + mouse", ["TECLADO Y MOUSE"] = "KEYBOARD AND MOUSE", ["TERCERO DEL MUNDO"] = "THIRD IN THE WORLD",
        ["TODAVIA NADIE"] = "NOBODY YET", ["todavia sin amigos con puntos"] = "no friends with points yet", ["TODOS"] = "ALL",
        ["tope de partidas del dia alcanzado"] = "daily match limit reached", ["tu cuenta ya tiene una llave"] = "your account already has a key",
        ["tu llave no valida: los puntos no contaron"] = "your key is not valid: the points did not count",
        ["Tu PC hace de servidor de la partida"] = "Your PC is hosting the match",
        ["Tu proveedor comparte la IP: hace falta un servidor intermedio"] = "Your provider shares your IP: a relay server is needed",
        ["TU PROVEEDOR TE COMPARTE LA IP"] = "YOUR PROVIDER SHARES YOUR IP", ["TU RIVAL"] = "YOUR RIVAL",
        ["Tu rival llego, abriendo el camino..."] = "Your rival arrived, opening the way...", ["TU ROUTER CAMBIA EL PUERTO"] = "YOUR ROUTER CHANGES THE PORT",
        ["tu sesion se abrio en otra PC: los puntos no contaron"] = "your session was opened on another PC: the points did not count",
        ["ULTIMA"] = "LAST", ["una mas y me voy"] = "one more and I am off", ["VENTANA"] = "WINDOWED", ["VER SALAS"] = "SEE ROOMS", ["VER SU PERFIL"] = "SEE THEIR PROFILE",
        ["VERDUGO DE LA SEMANA"] = "EXECUTIONER OF THE WEEK", ["VOLVER A LOS CHATS"] = "BACK TO THE CHATS", ["VOLVER A TU PERSONAJE"] = "BACK TO YOUR CHARACTER",
        ["VOLVER AL MENU"] = "BACK TO THE MENU",
        ["WASD para moverte  |  clic izq lanza  |  espacio es el dash  |  clic der es el parry"] = "WASD to move  |  left click throws  |  space is the dash  |  right click is the parry",
        ["Y LA GENTE SE VUELVE LOCA!"] = "AND THE CROWD GOES WILD!", ["YA"] = "GO",
        ["ya cambiaste el nombre esta semana: el lunes puedes otra vez"] = "you already changed your name this week: you can again on Monday",
        ["ya hay una cuenta con ese correo: entra con ella"] = "there is already an account with that email: sign in with it",
        ["PARALIZADO"] = "STUNNED", ["SIN NOMBRE"] = "NO NAME", ["SALA SIN NOMBRE"] = "UNNAMED ROOM", ["PARTIDA RAPIDA"] = "QUICK MATCH", ["REVANCHA"] = "REMATCH",
        ["PERDISTE"] = "YOU LOSE", ["EMPATE"] = "DRAW", ["Rondas"] = "Rounds", ["Clasico"] = "Classic", ["Supervivencia"] = "Survival", ["Equipos"] = "Teams",
        ["Futbol"] = "Soccer", ["jugadores."] = "players.", ["EQUIPO"] = "TEAM", ["GANA"] = "WINNER:", ["GANA EL JUGADOR"] = "WINNER: PLAYER",
        ["GANA LA RONDA"] = "WINS THE ROUND", ["GOL DE"] = "GOAL BY", ["RONDA"] = "ROUND", ["EN CAMINO..."] = "COMING UP...", ["AMIGOS"] = "FRIENDS",
        ["MIS AMIGOS"] = "MY FRIENDS", ["TE QUIEREN AGREGAR"] = "THEY WANT TO ADD YOU", ["JUGADORES DEL MUNDO"] = "PLAYERS WORLDWIDE",
        ["LA SEMANA CIERRA EN"] = "THE WEEK CLOSES IN", ["DE"] = "OF", ["LISTOS"] = "READY", ["GANASTE"] = "YOU WIN", ["VICTORIAS"] = "WINS", ["RACHA:"] = "STREAK:",
        ["SEMANAS"] = "WEEKS", ["PTS JUNTADOS"] = "POINTS COLLECTED",
        ["Esperando el cupo completo: la partida arranca con"] = "Waiting for a full room: the match starts with", ["bot"] = "bot",
        ["agregado - con bots la sala no puntua"] = "added - with bots the room does not score", ["invitacion mandada a"] = "invite sent to",
        [" te invita a su sala"] = " invites you to their room", [": se desconecto el control"] = ": the controller disconnected", ["Para"] = "For",
        ["jugadores hacen falta"] = "players you need", ["controles."] = "controllers.", ["JUGAR"] = "PLAY", ["BOTS:"] = "BOTS:", ["simetrico"] = "symmetric",
        ["normal (cone)"] = "normal (cone)", ["Rojo"] = "Red", ["Cian"] = "Cyan", ["Amarillo"] = "Yellow", ["Violeta"] = "Purple", ["Verde"] = "Green",
        ["Rosa"] = "Pink", ["Naranja"] = "Orange", ["Azul"] = "Blue", ["Lima"] = "Lime", ["Carmin"] = "Carmine", ["Hielo"] = "Ice", ["Chocolate"] = "Chocolate",
        ["Grafito"] = "Graphite", ["Daga"] = "Dagger", ["Estoque"] = "Rapier", ["Colmillo"] = "Fang", ["Carnicera"] = "Cleaver", ["Cuchilla"] = "Blade",
        ["Escarcha"] = "Frost", ["Mazo"] = "Mallet", ["Katana"] = "Katana", ["Sierra"] = "Saw", ["Espadon"] = "Greatsword", ["Puñal"] = "Shiv",
        ["Cimitarra"] = "Scimitar", ["Tridente"] = "Trident", ["Hacha"] = "Axe", ["Garra"] = "Claw", ["Cetro"] = "Scepter", ["Sin nada"] = "Nothing",
        ["Gorra"] = "Cap", ["Galera"] = "Top Hat", ["Corona"] = "Crown", ["Cuernos"] = "Horns", ["Vaquero"] = "Cowboy", ["Vikingo"] = "Viking",
        ["Duende"] = "Elf", ["Lana"] = "Beanie", ["Aureola"] = "Halo", ["Clavado"] = "Nailed", ["Mago"] = "Wizard", ["Vincha"] = "Headband", ["Caca"] = "Poop",
        ["ESCUDO"] = "SHIELD", ["ESPADON"] = "BIG BLADE", ["AGILIDAD"] = "AGILITY", ["DEVOLVER"] = "RECALL", ["PEQUEÑIN"] = "TINY", ["DASH EXTRA"] = "EXTRA DASH",
        ["DAÑO EXTRA"] = "EXTRA DAMAGE", ["TIEMPO EXTRA"] = "EXTRA TIME", ["LENTIN"] = "SLOWDOWN", ["CLASICO"] = "CLASSIC", ["CLASICO 1V1"] = "CLASSIC 1V1",
        ["CLASICO PVE"] = "CLASSIC PVE", ["SUPERVIVENCIA"] = "SURVIVAL", ["EQUIPOS 2V2"] = "TEAMS 2V2", ["EQUIPOS 3V3"] = "TEAMS 3V3", ["FUTBOL 3V3"] = "SOCCER 3V3",
        ["dos en esta PC"] = "two on this PC", ["contra un bot"] = "against a bot", ["supervivencia, equipos, futbol y rondas"] = "survival, teams, soccer and rounds",
        ["1v1 a 3 vidas, el de siempre"] = "1v1 to 3 lives, the classic one", ["4 jugadores, 3 vidas, gana el ultimo vivo"] = "4 players, 3 lives, last one alive wins",
        ["2 minutos, mas apuñaladas gana"] = "2 minutes, most stabs wins", ["2 minutos, mas apuñaladas gana - de a tres"] = "2 minutes, most stabs wins - three a side",
        ["3 goles o el que gana a los 5 min"] = "3 goals, or whoever leads at 5 min",
        ["mueres de un toque - 5 arenas - gana el que mas junta"] = "one touch and you are out - 5 arenas - most points wins",
        ["resto de la partida."] = "the rest of the match.", ["CREAR SALA"] = "CREATE ROOM", ["UNIRSE CON CODIGO"] = "JOIN WITH A CODE",
        ["PROBAR MI CONEXION"] = "TEST MY CONNECTION", ["MI LLAVE"] = "MY KEY", ["tu PC hace de servidor y te da un codigo"] = "your PC hosts and gives you a code",
        ["escribes el codigo que te pasaron"] = "type in the code they gave you", ["dice si vas a poder jugar por internet"] = "tells you if you can play over the internet",
        ["la que habilita el juego online"] = "the one that unlocks online play", ["IDIOMA"] = "LANGUAGE", ["IDIOMA DEL JUEGO"] = "GAME LANGUAGE", ["SONIDO"] = "SOUND",
        ["PANTALLA"] = "DISPLAY", ["FILTRO CRT"] = "CRT FILTER", ["PERFIL"] = "PROFILE", ["CHATS"] = "CHATS", ["GLOBAL"] = "GLOBAL", ["CUCHILLO"] = "KNIFE",
        ["SOMBRERO"] = "HAT", ["COLOR"] = "COLOR", ["FAVORITO"] = "FAVORITE", ["SOLO FAVORITOS"] = "FAVORITES ONLY", ["BORRAR"] = "DELETE", ["A LA ARENA"] = "TO THE ARENA",
        ["buscando el ranking..."] = "loading the ranking...", ["COMUNIDAD EN DISCORD"] = "DISCORD COMMUNITY", ["PUEDES JUGAR ONLINE"] = "YOU CAN PLAY ONLINE",
        ["En tu red local"] = "On your local network", ["IP publica"] = "Public IP", ["IP compartida"] = "Shared IP", ["Puerto que ve afuera"] = "Port seen from outside",
        ["Tipo de router"] = "Router type", ["no, es tuya"] = "no, it is yours",
        ["Tu router deja abrir la puerta sobre la marcha. No hay que configurar nada."] = "Your router opens the door on the fly. Nothing to set up.",
        ["Oh, volviste. Pensabamos que habias desinstalado."] = "Oh, you are back. We thought you uninstalled.",
        ["Que hermoso dia para elegir la violencia."] = "What a lovely day to pick violence.",
        ["Tres vidas, un cuchillo y cero excusas."] = "Three lives, one knife and zero excuses.", ["El que pestañea, respawnea."] = "Blink and you respawn.",
        ["Hora de arruinar una amistad de años."] = "Time to ruin a lifelong friendship.",
        ["Tu cuchillo necesita amor. Ve a clavarselo a alguien."] = "Your knife needs love. Go bury it in someone.",
        ["Spamear el dash no cuenta como estrategia (bueno, a veces si)"] = "Spamming dash is not a strategy (well, sometimes it is)",
        ["Nadie nace sabiendo esquivar, pero lo tuyo ya es preocupante."] = "Nobody is born dodging, but yours is getting worrying.",
        ["Pegale al rival, la pared no te hizo nada malo."] = "Hit your rival, the wall never did anything to you.",
        ["Agua, estiramientos y a repartir cuchillazos."] = "Water, stretches, and off to hand out stabs.",
        ["Otro dia, otra oportunidad para que te carreen."] = "Another day, another chance to get carried.",
        ["Atinarle es facil, lo dificil es que no te lo devuelvan."] = "Hitting is easy; the hard part is not getting it back.",
        ["El filo esta limpio... por ahora."] = "The blade is clean... for now.",
        ["Lanzar el cuchillo es facil, lo dificil es buscarlo sin morir."] = "Throwing the knife is easy; fetching it alive is not.",
        ["Agradece que tenias escudo, porque ese golpe iba con odio."] = "Thank the shield, because that one was thrown with hate.",
        ["semana nueva: todo por pelear"] = "new week: everything to fight for", ["INICIAR TUTORIAL"] = "START TUTORIAL", ["altamente recomendado"] = "highly recommended",
        ["MISION CUMPLIDA"] = "MISSION COMPLETE", ["ESTA ES TU BARRA DE VIDA"] = "THIS IS YOUR HEALTH BAR",
        ["hay modos de juego que varian esto"] = "some game modes change how this works", ["MUEVETE"] = "MOVE AROUND", ["muevete con {}"] = "move with {}",
        ["ESTE ES TU INDICADOR DE ESQUIVA"] = "THIS IS YOUR DODGE METER",
        ["se recarga cada poco luego de usarlo, pruebalo!"] = "it recharges shortly after you use it, try it!", ["HAZ 3 ESQUIVAS"] = "DODGE 3 TIMES",
        ["pulsa {} hacia donde te estes moviendo"] = "press {} in the direction you are moving", ["QUE OPORTUNO"] = "HOW CONVENIENT", ["ve por ella"] = "go get it",
        ["RECOGE EL CUCHILLO"] = "PICK THE KNIFE UP", ["se levanta caminandole encima"] = "just walk over it", ["ESE ES TU CUCHILLO"] = "THAT IS YOUR KNIFE",
        ["usa {} para tirarlo y no te olvides de recogerlo, tambien puedes recoger el arma de tus enemigos"] = "use {} to throw it and do not forget to pick it back up, you can also take your enemies weapon",
        ["LANZA Y RECOGE 3 VECES"] = "THROW AND PICK UP 3 TIMES", ["apunta y lanza con {}"] = "aim and throw with {}", ["ESTE ES TU PARRY"] = "THIS IS YOUR PARRY",
        ["pulsa {} para devolver los ataques enemigos, tambien puedes chocar cuchillos en el aire!"] = "press {} to send enemy attacks back, and you can also clash knives in mid-air!",
        ["3 PARRYS Y UN CHOQUE EN EL AIRE"] = "3 PARRIES AND ONE MID-AIR CLASH", ["pulsa {} justo antes de que te llegue"] = "press {} right before it reaches you",
        ["MIRA LOS CUCHILLOS CLAVADOS"] = "LOOK AT THE STUCK KNIVES",
        ["puedes tirarle el tuyo a uno clavado en la pared y hacer que el otro salga disparado hacia un enemigo cercano, pruebalo!"] = "you can throw yours at one stuck in a wall and send that one flying at a nearby enemy, try it!",
        ["SACA 3 CUCHILLOS CLAVADOS"] = "KNOCK 3 STUCK KNIVES LOOSE", ["pegale a uno clavado en la pared"] = "hit one that is stuck in a wall",
        ["SE LE PUEDE ROBAR EL ARMA A UN ENEMIGO"] = "YOU CAN STEAL AN ENEMY WEAPON",
        ["si eres lo suficientemente habil puedes robar el cuchillo de tus enemigos atravesandolos con un dash cuando no tengas un cuchillo en mano, pruebalo!"] = "if you are good enough you can steal your enemies knife by dashing through them while your hands are empty, try it!",
        ["ROBA UN CUCHILLO"] = "STEAL A KNIFE", ["SIN cuchillo en mano, dashea atravesandolo"] = "with NO knife in hand, dash through him",
        ["LOS POWER UPS"] = "POWER-UPS",
        ["tendras a tu disposicion una variedad de power ups para ayudarte a vencer!"] = "you will have a variety of power-ups at your disposal to help you win!",
        ["PRUEBALOS"] = "TRY THEM OUT",
        ["y ya el resto queda en tus manos, acaba con el bot con todo lo que aprendiste!"] = "and the rest is up to you: finish the bot off with everything you learned!",
        ["ACABA CON EL BOT"] = "FINISH THE BOT OFF", ["VOLVER AL MENU"] = "BACK TO THE MENU", ["FELICIDADES!"] = "CONGRATULATIONS!",
        ["ganaste tu primer encuentro,"] = "you won your first fight,",
        ["esperamos que consigas mas victorias en la arena!"] = "we hope you get many more wins in the arena!", ["TRANQUILO!"] = "TAKE IT EASY!",
        ["la derrota es parte del proceso,"] = "losing is part of the process,", ["sigue practicando y venceras!"] = "keep practicing and you will win!",
        ["ahora sabes todo lo que necesitas, buena suerte"] = "you know everything you need now, good luck", ["ahora el daño es de verdad"] = "the damage is real now",
        ["DEMO PARA EVALUACION"] = "EVALUATION DEMO", ["El modo en linea esta desactivado en esta version."] = "Online play is disabled in this build.",
        ["STAB todavia no se publico, asi que las salas estan"] = "Stab Your Friends has not launched yet, so the lobbies",
        ["vacias y el online se muestra con datos de ejemplo."] = "are empty and online is shown here with sample data.",
        ["Puedes recorrer todos los apartados."] = "You can go around all sections.", ["Estamos simulando un entorno real."] = "We are simulating a real environment.",
        ["DATOS DE MUESTRA"] = "SAMPLE DATA", ["La actualizacion sigue siendo la copia de evaluacion."] = "The update is still the evaluation build.",
        ["Esta copia de evaluacion quedo vieja: la nueva la reemplaza."] = "This evaluation build is out of date: the new one replaces it.",
        ["los amigos se muestran de ejemplo en esta version"] = "friends are shown as sample data in this build",
        ["Todo lo demas es la version completa: modos locales,"] = "Everything else is the full game: local modes,",
        ["bots y partidas en la misma PC."] = "bots and same-PC matches.",
        ["ESCRIBENOS PARA AGENDAR UNA SESION EN LINEA!"] = "WRITE TO US TO BOOK AN ONLINE SESSION!",
        ["Te mostramos el online con el equipo adentro."] = "We will walk you through online play with the team.",
    };
}
