/*
 * Replaces {{key}} and {{{key}}} markers in e-mail templates with catalogued values. Each
 * unresolved or rejected marker is reported as an issue string rather than thrown. Plain text and
 * subjects use a simple left-to-right scan, and subjects are flattened to one line. HTML goes
 * through AnalizadorHtml, which copies each template character to the output and feeds it to a
 * small tokenizer, so each marker is judged by the HTML context it falls in. Double markers are
 * looked up with Buscar and entity-escaped. Triple markers need a rich-content variable and a
 * caller-supplied sanitizer or converter, and substituted text is appended without passing through
 * the tokenizer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zenvaren.PlantillasCorreo;

public static partial class ProcesadorMarcadores
{
  /// <summary>
  /// States of a reduced HTML tokenizer: tag and attribute parsing, comments after &lt;!--, bogus
  /// comments that end at the next &gt;, and raw text inside elements such as script. Literal has
  /// no case for Bloqueado, so once it is entered, every later marker in the template is rejected.
  /// </summary>
  private enum Estado
  {
    Contenido,
    AbreEtiqueta,
    AbreCierre,
    NombreEtiqueta,
    AntesNombreAtributo,
    NombreAtributo,
    TrasNombreAtributo,
    AntesValor,
    ValorComillas,
    ValorSinComillas,
    Declaracion,
    ComentarioInicio,
    ComentarioInicioGuion,
    Comentario,
    ComentarioGuion,
    ComentarioFin,
    ComentarioFinExclamacion,
    ComentarioFalso,
    Crudo,
    Bloqueado,
  }

  /// <summary>
  /// Content of these elements is raw text: no tags are recognised until the matching closing tag,
  /// and markers inside are rejected.
  /// </summary>
  private static readonly HashSet<string> ElementosCrudos =
    ["script", "style", "textarea", "title", "xmp", "iframe", "noembed", "noframes"];

  /// <summary>
  /// The start tag of any of these elements moves the parser into Bloqueado for the rest of the
  /// template.
  /// </summary>
  private static readonly HashSet<string> ElementosBloqueantes =
    ["svg", "math", "plaintext", "select", "frameset"];

  /// <summary>
  /// Null arguments throw; unknown variables and markers in disallowed places are reported in the
  /// result's issue list instead, and the marker adds nothing to the output.
  /// </summary>
  public static ResultadoSustitucion SustituirHtml(
    string plantillaHtml,
    IReadOnlyDictionary<string, VariableCatalogo> catalogo,
    IReadOnlyDictionary<string, string> valores,
    Func<string, string>? sanearEnriquecido = null)
  {
    ArgumentNullException.ThrowIfNull(plantillaHtml);
    ArgumentNullException.ThrowIfNull(catalogo);
    ArgumentNullException.ThrowIfNull(valores);
    return new AnalizadorHtml(plantillaHtml, catalogo, valores, sanearEnriquecido).Procesar();
  }

  /// <summary>
  /// Plain-text body: triple markers go through enriquecidoATexto, and without it they are reported
  /// and dropped.
  /// </summary>
  public static ResultadoSustitucion SustituirTexto(
    string plantilla,
    IReadOnlyDictionary<string, VariableCatalogo> catalogo,
    IReadOnlyDictionary<string, string> valores,
    Func<string, string>? enriquecidoATexto = null) =>
      SustituirPlano(plantilla, catalogo, valores, enriquecidoATexto, asunto: false);

  /// <summary>
  /// Subject: triple markers are always rejected, and line breaks are removed from each value and
  /// again from the whole result.
  /// </summary>
  public static ResultadoSustitucion SustituirAsunto(
    string plantilla,
    IReadOnlyDictionary<string, VariableCatalogo> catalogo,
    IReadOnlyDictionary<string, string> valores) =>
      SustituirPlano(plantilla, catalogo, valores, null, asunto: true);

  private static ResultadoSustitucion SustituirPlano(
    string plantilla,
    IReadOnlyDictionary<string, VariableCatalogo> catalogo,
    IReadOnlyDictionary<string, string> valores,
    Func<string, string>? enriquecidoATexto,
    bool asunto)
  {
    ArgumentNullException.ThrowIfNull(plantilla);
    ArgumentNullException.ThrowIfNull(catalogo);
    ArgumentNullException.ThrowIfNull(valores);
    var salida = new StringBuilder(plantilla.Length);
    var incidencias = new List<string>();
    var i = 0;
    while (i < plantilla.Length)
    {
      // A marker is consumed whole whether it is substituted or rejected, and a rejected marker
      // leaves nothing behind.
      if (LeerMarcador(plantilla, i, out var clave, out var triple, out var longitud))
      {
        // In a subject the triple marker is rejected before lookup, so an unknown key there
        // produces only this issue.
        if (triple && asunto)
          incidencias.Add($"{{{{{{{clave}}}}}}}: no se admite contenido enriquecido en el asunto.");
        else if (Buscar(clave, catalogo, valores, incidencias, out var variable, out var valor))
          if (!triple)
            salida.Append(asunto ? UnaLinea(valor) : valor);
          else if (variable.Tipo != TipoVariable.ContenidoEnriquecido)
            incidencias.Add($"{{{{{{{clave}}}}}}}: la variable no es de contenido enriquecido.");
          else if (enriquecidoATexto is null)
            incidencias.Add($"{{{{{{{clave}}}}}}}: no se admite contenido enriquecido en este texto.");
          else if (SaneadorContenido.DemasiadoGrande(valor))
            incidencias.Add($"{{{{{{{clave}}}}}}}: contenido enriquecido demasiado grande.");
          else
            salida.Append(enriquecidoATexto(valor));
        i += longitud;
        continue;
      }

      // Una serie de llaves que no abre un marcador se copia entera.
      var j = i + 1;
      // Example: {{{{a}}}} is not a marker at index 0 because a fourth brace follows {{{. Copying
      // all four braces keeps index 1 from being read as {{{a}}}, and the rest is copied as text.
      if (plantilla[i] == '{')
        while (j < plantilla.Length && plantilla[j] == '{')
          j++;

      while (i < j)
        salida.Append(plantilla[i++]);
    }
    var texto = salida.ToString();
    // The whole text is flattened again, so line breaks written in the template itself also become
    // spaces.
    return new ResultadoSustitucion(asunto ? UnaLinea(texto) : texto, incidencias);
  }

  // El asunto viaja en una cabecera SMTP; un salto de línea permitiría inyectar cabeceras.
  private static string UnaLinea(string s) =>
    s.Replace('\r', ' ').Replace('\n', ' ').Replace('\u0085', ' ').Replace('\u2028', ' ').Replace('\u2029', ' ');

  // style="": solo una declaración simple; ni llaves ni paréntesis, que abrirían urls() y expresiones antiguas.
  [GeneratedRegex(@"\A(#[0-9A-Fa-f]{3,8}|[A-Za-z0-9.%-]+)\z")]
  private static partial Regex ValorCss();

  /// <summary>
  /// Names arrive lowercased from the tokenizer. Url accepts https, mailto and tel, while UrlHttps
  /// accepts only https. Style gets the declaration check, and Prohibido, which includes any name
  /// starting with on, rejects every marker.
  /// </summary>
  private static TipoAtributo Tipo(string atributo) => atributo switch
  {
    "href" or "xlink:href" => TipoAtributo.Url,
    "src" or "action" or "formaction" or "poster" or "background" or "data"
      or "codebase" or "lowsrc" or "dynsrc" => TipoAtributo.UrlHttps,
    "style" => TipoAtributo.Style,
    "srcdoc" or "srcset" => TipoAtributo.Prohibido,
    _ when atributo.StartsWith("on", StringComparison.Ordinal) => TipoAtributo.Prohibido,
    _ => TipoAtributo.Normal
  };

  // Aplica al valor crudo: WHATWG elimina tabulaciones y saltos de línea antes de escoger el esquema.
  // href admite además mailto: y tel:; el resto de atributos de url, solo https.
  private static bool UrlPermitida(string url, bool soloHttps)
  {
    Span<char> esquema = stackalloc char[8];
    var n = 0;
    foreach (var c in url)
      if (c is not ('\t' or '\n' or '\r') && (n > 0 || c > ' '))
      {
        esquema[n++] = Minuscula(c);
        if (n == esquema.Length)
          break;
      }
    var e = esquema[..n];

    // An empty or blank value passes. Anything else, including relative forms such as /x or #a,
    // needs one of the listed schemes.
    return n == 0
      || e.StartsWith("https://")
      || (!soloHttps && (e.StartsWith("mailto:") || e.StartsWith("tel:")));
  }

  /// <summary>
  /// The five ASCII characters HTML treats as whitespace; other Unicode spaces count as ordinary
  /// characters.
  /// </summary>
  private static bool EsBlanco(char c) =>
    c is '\t' or '\n' or '\f' or '\r' or ' ';

  // HTML solo reconoce ASCII; char.ToLower también pasa Ä→ä.
  private static char Minuscula(char c) =>
    char.IsAsciiLetterUpper(c) ? (char)(c + ('a' - 'A')) : c;

  /// <summary>
  /// Fails with an issue naming the bare key when the catalog lacks it or the value is missing or
  /// null; on failure valor is empty.
  /// </summary>
  private static bool Buscar(string clave, IReadOnlyDictionary<string, VariableCatalogo> catalogo, IReadOnlyDictionary<string, string> valores,
    List<string> incidencias, out VariableCatalogo variable, out string valor)
  {
    valor = "";
    if (!catalogo.TryGetValue(clave, out variable!))
    {
      incidencias.Add($"{clave}: variable desconocida en el catálogo.");
      return false;
    }
    if (!valores.TryGetValue(clave, out var v) || v is null)
    {
      incidencias.Add($"{clave}: variable sin valor.");
      return false;
    }
    valor = v;
    return true;
  }

  /// <summary>
  /// A marker is two or three braces, a non-empty key of ASCII letters, digits or _, and the same
  /// number of closing braces. Example: {{nombre}} gives clave nombre and longitud 10. {{{a}} fails
  /// outright rather than falling back to a double marker. {{a}}} matches {{a}} and leaves the last
  /// brace as text.
  /// </summary>
  private static bool LeerMarcador(string s, int inicio, out string clave, out bool triple, out int longitud)
  {
    clave = "";
    longitud = 0;
    triple = string.CompareOrdinal(s, inicio, "{{{", 0, 3) == 0;
    if (!triple && string.CompareOrdinal(s, inicio, "{{", 0, 2) != 0)
      return false;
    var n = triple ? 3 : 2;
    var j = inicio + n;
    for (; j < s.Length && (char.IsAsciiLetterOrDigit(s[j]) || s[j] == '_'); j++);
    if (j == inicio + n || string.CompareOrdinal(s, j, triple ? "}}}" : "}}", 0, n) != 0)
      return false;
    clave = s[(inicio + n)..j];
    longitud = j + n - inicio;
    return true;
  }

  /// <summary>
  /// These five characters are the ones that can end a text node or either kind of quoted attribute
  /// value.
  /// </summary>
  private static string Escapar(string valor)
  {
    // Un solo recorrido produce entidades nuevas sin reprocesar las que ellas mismas contienen.
    var sb = new StringBuilder(valor.Length + 16);
    foreach (var c in valor)
      switch (c)
      {
        case '&': sb.Append("&amp;"); break;
        case '<': sb.Append("&lt;"); break;
        case '>': sb.Append("&gt;"); break;
        case '"': sb.Append("&quot;"); break;
        case '\'': sb.Append("&#39;"); break;
        default: sb.Append(c); break;
      }
    return sb.ToString();
  }

  // El analizador no es el de los navegadores: solo sigue el contexto HTML en el que cae cada
  // marcador, sin construir árbol DOM.
  private sealed class AnalizadorHtml(
    string plantilla,
    IReadOnlyDictionary<string, VariableCatalogo> catalogo,
    IReadOnlyDictionary<string, string> valores,
    Func<string, string>? sanear)
  {
    private readonly string _plantilla = plantilla;
    private readonly IReadOnlyDictionary<string, VariableCatalogo> _catalogo = catalogo;
    private readonly IReadOnlyDictionary<string, string> _valores = valores;
    private readonly Func<string, string>? _sanear = sanear;
    /// <summary>
    /// Each template character is appended here before Literal sees it, so the look-back checks on
    /// the output include the current character.
    /// </summary>
    private readonly StringBuilder _salida = new(plantilla.Length);
    private readonly List<string> _incidencias = [];

    /// <summary>
    /// _etiqueta and _atributo hold the current tag and attribute names in lowercase; Tipo reads
    /// _atributo when a marker lands in a value or a value closes.
    /// </summary>
    private readonly StringBuilder _etiqueta = new();
    private readonly StringBuilder _atributo = new();
    /// <summary>
    /// Collects what follows &lt;! until it equals -- or [CDATA[ or stops being a prefix of either.
    /// </summary>
    private readonly StringBuilder _declaracion = new();
    private Estado _estado;
    /// <summary>
    /// Set for closing tags, so FinEtiqueta does not enter the raw or blocked states for them.
    /// </summary>
    private bool _esCierre;
    /// <summary>
    /// Name of the raw-text element whose closing tag the Crudo state waits for.
    /// </summary>
    private string _crudo = "";
    private char _comilla;
    /// <summary>
    /// Output position just after the opening quote of the current value; CerrarValor measures and
    /// truncates from here.
    /// </summary>
    private int _inicioValor;
    /// <summary>
    /// First marker seen in a URL-type value, or null when the value needs no URL check at close.
    /// </summary>
    private string? _marcadorValor;
    /// <summary>
    /// Last non-blank character of the current quoted value, or '\0' at its start; a style marker
    /// needs it to be ':'.
    /// </summary>
    private char _previoValor;
    /// <summary>
    /// Output position just after &lt;!--, where EsCondicional looks for [if.
    /// </summary>
    private int _inicioComentario;

    public ResultadoSustitucion Procesar()
    {
      var i = 0;
      while (i < _plantilla.Length)
      {
        if (LeerMarcador(_plantilla, i, out var clave, out var triple, out var n))
        {
          // i moves past the marker before Marcador runs, so siguiente is where FinDeclaracion
          // starts scanning.
          i += n;
          Marcador(clave, triple, i);
          continue;
        }

        // Una serie de llaves que no abre un marcador se copia entera.
        var j = i + 1;
        if (_plantilla[i] == '{')
          while (j < _plantilla.Length && _plantilla[j] == '{')
            j++;
        while (i < j)
        {
          _salida.Append(_plantilla[i]);
          Literal(_plantilla[i]);
          i++;
        }
      }

      // Una plantilla que termina dentro de un valor entre comillas también valida su url.
      if (_estado == Estado.ValorComillas)
        CerrarValor(conComilla: false);

      return new ResultadoSustitucion(_salida.ToString(), _incidencias);
    }

    private void Marcador(string clave, bool triple, int siguiente)
    {
      // The marker text is rebuilt only for issue messages. Only content and quoted values can
      // take a value, and the default branch covers declarations, every comment state and bogus
      // comments.
      var marcador = triple ? $"{{{{{{{clave}}}}}}}" : $"{{{{{clave}}}}}";
      switch (_estado)
      {
        case Estado.Contenido:
          _salida.Append(ValorContenido(clave, triple));
          break;
        case Estado.ValorComillas:
          ValorEnComillas(clave, triple, marcador, siguiente);
          break;
        case Estado.AbreEtiqueta or Estado.AbreCierre or Estado.NombreEtiqueta:
          Rechazar(marcador, "marcador en nombre de etiqueta.");
          break;
        case Estado.AntesNombreAtributo or Estado.NombreAtributo or Estado.TrasNombreAtributo:
          Rechazar(marcador, "marcador en nombre de atributo o entre atributos.");
          break;
        case Estado.AntesValor or Estado.ValorSinComillas:
          Rechazar(marcador, "marcador en valor de atributo sin comillas.");
          break;
        case Estado.Crudo:
          Rechazar(marcador, $"no se admiten marcadores dentro de <{_crudo}>.");
          break;
        case Estado.Bloqueado:
          Rechazar(marcador, "contexto HTML no determinable (svg, math, CDATA, select…).");
          break;
        default:
          Rechazar(marcador, "marcador dentro de un comentario o declaración.");
          break;
      }
    }

    private void Rechazar(string marcador, string motivo) => _incidencias.Add($"{marcador}: {motivo}");

    /// <summary>
    /// Double markers are entity-escaped. Triple markers need a rich-content variable, a sanitizer
    /// and a size that SaneadorContenido.DemasiadoGrande accepts, and then the sanitizer's output
    /// is used. Any failure yields an empty string plus an issue.
    /// </summary>
    private string ValorContenido(string clave, bool triple)
    {
      if (!Buscar(clave, _catalogo, _valores, _incidencias, out var variable, out var valor))
        return "";
      if (!triple)
        return Escapar(valor);

      var marcador = $"{{{{{{{clave}}}}}}}";
      if (variable.Tipo != TipoVariable.ContenidoEnriquecido)
        Rechazar(marcador, "la variable no es de contenido enriquecido.");
      else if (_sanear is null)
        Rechazar(marcador, "no hay saneador de contenido enriquecido.");
      else if (SaneadorContenido.DemasiadoGrande(valor))
        Rechazar(marcador, "contenido enriquecido demasiado grande.");
      else
        return _sanear(valor);
      return "";
    }

    private void ValorEnComillas(string clave, bool triple, string marcador, int siguiente)
    {
      // En atributos de url basta recordar el primer marcador: al cerrar el valor se valida la url entera.
      // Un atributo que no admite url (value, title…) no guarda nada.
      var tipo = Tipo(_atributo.ToString());
      // The marker is recorded before the checks below, so even a rejected or unresolved marker
      // makes CerrarValor validate the URL.
      if (tipo is TipoAtributo.Url or TipoAtributo.UrlHttps)
        _marcadorValor ??= marcador;

      if (triple)
      {
        Rechazar(marcador, "el contenido enriquecido no se admite dentro de una etiqueta.");
        return;
      }
      if (tipo == TipoAtributo.Prohibido)
      {
        Rechazar(marcador, $"no se admiten marcadores en {_atributo}.");
        return;
      }
      if (!Buscar(clave, _catalogo, _valores, _incidencias, out var variable, out var valor))
        return;
      // En style el marcador solo puede ser el valor entero de una declaración.
      if (tipo == TipoAtributo.Style && (_previoValor != ':' || !FinDeclaracion(siguiente) || !ValorCss().IsMatch(valor)))
      {
        // Reached for style="width:{{w}}px", where a letter follows the marker, or url({{x}}),
        // where _previoValor is '('. style="color: {{c}};" with c = red passes because blanks are
        // not recorded.
        Rechazar(marcador, "valor no permitido en style.");
        return;
      }

      // ValorCss admits only characters that Escapar leaves unchanged, so an accepted style value
      // is emitted as matched.
      var escapado = Escapar(valor);
      _salida.Append(escapado);
      // Se recuerda el último carácter emitido en el valor.
      if (escapado.Length > 0)
        _previoValor = escapado[^1];
    }

    // Tras el marcador solo pueden venir blancos y luego ; o la comilla de cierre.
    private bool FinDeclaracion(int j)
    {
      // Scans the template, not the output; reaching the end of the template fails the check.
      while (j < _plantilla.Length && EsBlanco(_plantilla[j]))
        j++;
      return j < _plantilla.Length && (_plantilla[j] == ';' || _plantilla[j] == _comilla);
    }

    // La url es la que queda de la comilla de apertura a la de cierre: los otros atributos y su HTML
    // propio son contenido de plantilla y quedan intactos.
    private void CerrarValor(bool conComilla)
    {
      if (_marcadorValor is null)
        return;

      // With conComilla the closing quote is already in the output and is excluded. Example:
      // href="javascript:{{x}}" fails, the output is cut back to href=" and the quote re-added,
      // leaving href="". Template text inside the value is removed too.
      var largo = _salida.Length - _inicioValor - (conComilla ? 1 : 0);
      if (!UrlPermitida(_salida.ToString(_inicioValor, largo), Tipo(_atributo.ToString()) == TipoAtributo.UrlHttps))
      {
        _salida.Length = _inicioValor;
        if (conComilla)
          _salida.Append(_comilla);
        Rechazar(_marcadorValor, $"URL no permitida en {_atributo}; se deja vacío el atributo.");
      }
      _marcadorValor = null;
    }

    /// <summary>
    /// Advances the tokenizer by one template character already in the output; substituted values
    /// never reach this method.
    /// </summary>
    private void Literal(char c)
    {
      switch (_estado)
      {
        case Estado.Contenido:
          if (c == '<')
            _estado = Estado.AbreEtiqueta;
          break;

        // After <, a letter starts a tag name, / a closing tag, ! a declaration and ? a bogus
        // comment. A second < starts over, and anything else is text.
        case Estado.AbreEtiqueta:
          if (char.IsAsciiLetter(c))
            EmpezarEtiqueta(c, cierre: false);
          else if (c == '/')
            _estado = Estado.AbreCierre;
          else if (c == '!')
          {
            _estado = Estado.Declaracion;
            _declaracion.Clear();
          }
          else if (c == '?')
            _estado = Estado.ComentarioFalso;
          else
            _estado = c == '<' ? Estado.AbreEtiqueta : Estado.Contenido;
          break;

        // </> returns to text, and </ followed by any other non-letter is a bogus comment ending
        // at the next >.
        case Estado.AbreCierre:
          if (char.IsAsciiLetter(c))
            EmpezarEtiqueta(c, cierre: true);
          else
            _estado = c == '>' ? Estado.Contenido : Estado.ComentarioFalso;
          break;

        // A slash moves on to attributes, so a self-closing / does not become part of the tag
        // name.
        case Estado.NombreEtiqueta:
          if (EsBlanco(c) || c == '/')
            _estado = Estado.AntesNombreAtributo;
          else if (c == '>')
            FinEtiqueta();
          else
            _etiqueta.Append(Minuscula(c));
          break;

        case Estado.AntesNombreAtributo:
          if (c == '>')
            FinEtiqueta();
          else if (!EsBlanco(c) && c != '/')
            EmpezarAtributo(c);
          break;

        case Estado.NombreAtributo:
          if (EsBlanco(c))
            _estado = Estado.TrasNombreAtributo;
          else if (c == '/')
            _estado = Estado.AntesNombreAtributo;
          else if (c == '=')
            _estado = Estado.AntesValor;
          else if (c == '>')
            FinEtiqueta();
          else
            _atributo.Append(Minuscula(c));
          break;

        case Estado.TrasNombreAtributo:
          if (c == '/')
            _estado = Estado.AntesNombreAtributo;
          else if (c == '=')
            _estado = Estado.AntesValor;
          else if (c == '>')
            FinEtiqueta();
          else if (!EsBlanco(c))
            EmpezarAtributo(c); // atributo booleano sin valor
          break;

        // Resetting the tracking means a style marker at the very start of a value fails the ':'
        // check. Any other non-blank character starts an unquoted value, where markers are
        // rejected.
        case Estado.AntesValor:
          if (c is '"' or '\'')
          {
            _estado = Estado.ValorComillas;
            _comilla = c;
            _inicioValor = _salida.Length;
            _marcadorValor = null;
            _previoValor = '\0';
          }
          else if (c == '>')
            FinEtiqueta(); // valor vacío
          else if (!EsBlanco(c))
            _estado = Estado.ValorSinComillas;
          break;

        // The closing quote runs CerrarValor, which may cut the value back to empty, before
        // attribute parsing resumes.
        case Estado.ValorComillas:
          if (c == _comilla)
          {
            CerrarValor(conComilla: true);
            _estado = Estado.AntesNombreAtributo;
          }
          else if (!EsBlanco(c))
            _previoValor = c;
          break;

        case Estado.ValorSinComillas:
          if (EsBlanco(c))
            _estado = Estado.AntesNombreAtributo;
          else if (c == '>')
            FinEtiqueta();
          break;

        // Example: <!DOCTYPE html> is a bogus comment from D up to >, and <!> returns to text at
        // once.
        case Estado.Declaracion:
          _declaracion.Append(c);
          var d = _declaracion.ToString();
          if (d == "--")
          {
            _estado = Estado.ComentarioInicio;
            _inicioComentario = _salida.Length;
          }
          else if (d == "[CDATA[")
            _estado = Estado.Bloqueado;
          else if (!"--".StartsWith(d, StringComparison.Ordinal) && !"[CDATA[".StartsWith(d, StringComparison.Ordinal))
            _estado = c == '>' ? Estado.Contenido : Estado.ComentarioFalso;
          break;

        // As in HTML, <!--> and <!---> close the comment immediately.
        case Estado.ComentarioInicio:
          _estado = c switch
          {
            '-' => Estado.ComentarioInicioGuion,
            '>' => Estado.Contenido,
            _ => Estado.Comentario
          };
          break;

        case Estado.ComentarioInicioGuion:
          _estado = c switch
          {
            '-' => Estado.ComentarioFin,
            '>' => Estado.Contenido,
            _ => Estado.Comentario
          };
          break;

        // A bare > ends a comment only when it is conditional. Example: in <!--[if mso]>, the
        // output ends in ]> and the text after <!-- starts with [if, so what follows is parsed as
        // HTML. The later <![endif]--> reads as a bogus comment ending at its >.
        case Estado.Comentario:
          if (c == '-')
            _estado = Estado.ComentarioGuion;
          else if (c == '>' && EsCondicional())
            _estado = Estado.Contenido;
          break;

        case Estado.ComentarioGuion:
          _estado = c == '-' ? Estado.ComentarioFin : Estado.Comentario;
          break;

        // Extra dashes keep waiting for >, so ----> closes, and after --! a > still closes.
        case Estado.ComentarioFin:
          _estado = c switch
          {
            '!' => Estado.ComentarioFinExclamacion,
            '-' => Estado.ComentarioFin,
            '>' => Estado.Contenido,
            _ => Estado.Comentario
          };
          break;

        case Estado.ComentarioFinExclamacion:
          _estado = c switch
          {
            '-' => Estado.ComentarioGuion,
            '>' => Estado.Contenido,
            _ => Estado.Comentario
          };
          break;

        case Estado.ComentarioFalso:
          if (c == '>')
            _estado = Estado.Contenido;
          break;

        // Example: inside <title>, the > of </TITLE> matches case-insensitively and returns to
        // text. A blank or / after the name instead moves to attribute parsing with _esCierre set,
        // so the final > ends the closing tag without re-entering raw text.
        case Estado.Crudo:
          if ((EsBlanco(c) || c == '/' || c == '>') && TerminaEnCierreCrudo())
          {
            _esCierre = true;
            if (c == '>')
              _estado = Estado.Contenido;
            else
              _estado = Estado.AntesNombreAtributo;
          }
          // <script><!--: desde ahí el cierre de </script> deja de ser fiable y el contexto se bloquea.
          else if (c == '-' && _crudo == "script" && TerminaEn("<!--"))
            _estado = Estado.Bloqueado;
          break;
      }
    }

    private void EmpezarEtiqueta(char c, bool cierre)
    {
      _estado = Estado.NombreEtiqueta;
      _esCierre = cierre;
      _etiqueta.Clear().Append(Minuscula(c));
    }

    private void EmpezarAtributo(char c)
    {
      _estado = Estado.NombreAtributo;
      _atributo.Clear().Append(Minuscula(c));
    }

    /// <summary>
    /// Closing tags only return to text; a start tag of a raw or blocked element switches the state
    /// for its content.
    /// </summary>
    private void FinEtiqueta()
    {
      _estado = Estado.Contenido;
      if (_esCierre)
        return;
      var nombre = _etiqueta.ToString();
      if (ElementosCrudos.Contains(nombre))
      {
        _estado = Estado.Crudo;
        _crudo = nombre;
      }
      else if (ElementosBloqueantes.Contains(nombre))
        _estado = Estado.Bloqueado;
    }

    // El cierre crudo se comprueba mirando lo ya emitido.
    private bool TerminaEnCierreCrudo()
    {
      // The current character is the last one in the output. Example for title (5 letters): < sits
      // at Length - 8, / at Length - 7, and the name fills the five positions before the last.
      var inicio = _salida.Length - 1 - _crudo.Length - 2;
      if (inicio < 0 || _salida[inicio] != '<' || _salida[inicio + 1] != '/')
        return false;
      for (var k = 0; k < _crudo.Length; k++)
        if (Minuscula(_salida[inicio + 2 + k]) != _crudo[k])
          return false;
      return true;
    }

    // <!--[if gte mso]>…<![endif]--> es comentario por fuera y HTML real por dentro: el > tras ]
    // devuelve al contenido.
    private bool EsCondicional() =>
      _salida.Length >= _inicioComentario + "[if".Length + 2
      && _salida[^2] == ']'
      && Enumerable.Range(0, "[if".Length).All(k => Minuscula(_salida[_inicioComentario + k]) == "[if"[k]);

    /// <summary>
    /// Ordinal, case-sensitive suffix test on the output, which already holds the current
    /// character.
    /// </summary>
    private bool TerminaEn(string fin)
    {
      if (_salida.Length < fin.Length)
        return false;
      for (var k = 0; k < fin.Length; k++)
        if (_salida[_salida.Length - fin.Length + k] != fin[k])
          return false;
      return true;
    }
  }

  /// <summary>
  /// Categories assigned by Tipo; ValorEnComillas and CerrarValor decide what a marker may do from
  /// them.
  /// </summary>
  private enum TipoAtributo { Normal, Url, UrlHttps, Style, Prohibido }
}
