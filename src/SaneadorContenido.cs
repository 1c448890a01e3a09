using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AngleSharp.Html.Parser;
using Ganss.Xss;

namespace Zenvaren.PlantillasCorreo;

/// <summary>
/// Convierte el contenido enriquecido en HTML permitido para email y reduce al mínimo útil el
/// texto plano derivado.
/// </summary>
/// <remarks>
/// Conversión determinista: misma entrada → misma salida. Solo escritura y tags gramaticales
/// permitidos, solo https/mailto del texto exacto del enlace, color de marca validado,
/// atributos de bloque en estilos inline, nunca style/class/id/data/on*/position/transform.
/// AngleSharp + HtmlSanitizer, sin dependencias propias.
/// </remarks>
public static partial class SaneadorContenido
{
    private const string ColorPorDefecto = "#175F6C";

    /// <summary>
    /// Tamaño máximo de HTML antes del saneo (524288). Por encima se devuelve vacío.
    /// </summary>
    public const int TamanoMaximo = 524288;

    /// <summary>
    /// Nº máximo de etiquetas antes del saneo (10000). Por encima se devuelve vacío.
    /// </summary>
    private const int EtiquetasMaximas = 10000;

    /// <summary>
    /// Profundidad máxima del arbol para el aplanado: más allá el árbol se
    /// recorre plano y sin saltos de línea.
    /// </summary>
    private const int ProfundidadMaxima = 256;

    /// <summary>Color de marca válido (#RGB o #RRGGBB).</summary>
    [GeneratedRegex(@"^#[0-9A-Fa-f]{3}([0-9A-Fa-f]{3})?\z")]
    private static partial Regex ColorValido();

    /// <summary>
    /// Devuelve el HTML saneado: solo etiquetas gramaticales permitidas (sin script/style/
    /// on*/style/class/id/data/position/transform ni embebidos), enlaces https/mailto con el
    /// texto exacto del destino y color de marca en line con el color validado.
    /// </summary>
    /// <remarks>
    /// Idempotente: <c>Sanear(Sanear(x)) == Sanear(x)</c>.
    /// Si el HTML excede el tamaño o el nº de etiquetas máximo devuelve "".
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="html"/> es null.</exception>
    public static string Sanear(string html, FormatoPermitido formatos, string colorEnlace = ColorPorDefecto)
    {
        // Null is rejected before any other check, so an empty string is the only input that
        // legitimately reaches the size test with nothing to sanitise; it yields an empty result.
        ArgumentNullException.ThrowIfNull(html);
        if (DemasiadoGrande(html))
            return "";

        // An invalid or null brand colour silently falls back to the default rather than failing,
        // so the style attribute below only ever receives a value matching #RGB or #RRGGBB.
        if (colorEnlace == null || !ColorValido().IsMatch(colorEnlace))
            colorEnlace = ColorPorDefecto;

        var s = new HtmlSanitizer
        {
            // Las etiquetas no permitidas se sustituyen por su contenido.
            KeepChildNodes = true
        };
        // Se parte de listas vacías: solo entra lo que habilitan los formatos pedidos.
        s.AllowedTags.Clear();
        // Clearing the attribute list means no attribute survives the sanitizer except href when
        // links are enabled; the styles on p, a and lists are added afterwards, outside its
        // control.
        s.AllowedAttributes.Clear();
        s.AllowedSchemes.Clear();
        s.AllowedCssProperties.Clear();
        s.AllowedClasses.Clear();

        void Permitir(FormatoPermitido f, string[] tags)
        {
            // Formats are flags, so several can be enabled at once; a format not requested
            // contributes no tags and its elements are unwrapped to their text.
            if (formatos.HasFlag(f))
                foreach (var x in tags)
                    s.AllowedTags.Add(x);
        }

        Permitir(FormatoPermitido.Parrafo, new[] { "p", "br" });
        Permitir(FormatoPermitido.Negrita, new[] { "strong", "b" });
        Permitir(FormatoPermitido.Cursiva, new[] { "em", "i" });
        Permitir(FormatoPermitido.Lista, new[] { "ul", "ol", "li" });
        Permitir(FormatoPermitido.Enlace, new[] { "a" });
        // href and the schemes are only enabled together with the a tag; with links off, anchors
        // are unwrapped and no attribute would be kept anyway.
        if (formatos.HasFlag(FormatoPermitido.Enlace))
        {
            s.AllowedAttributes.Add("href");
            s.AllowedSchemes.Add("https");
            s.AllowedSchemes.Add("mailto");
        }

        var parser = new HtmlParser();
        // Prefixing "<body>" forces the fragment into the body, so leading content is not hoisted
        // into an implicit head and Body is never null.
        var doc = parser.ParseDocument("<body>" + html);
        var cuerpo = doc.Body!;

        // object y embed no están en ninguna whitelist y su contenido al interior es un
        // vector clásico (imagen//src=x onerror=...>): se retiran antes de la limpieza.
        // img no hay que tocarlo: se cae solo por no estar en la
        // lista de formatos.
        foreach (var peligroso in cuerpo.QuerySelectorAll(
            "script,style,noscript,template,iframe,object,embed,title,textarea").ToList())
            peligroso.Remove();

        // The sanitizer reparses the serialized body, so elements removed above never reach it and
        // the returned document's body holds only allowed nodes.
        var salida = s.SanitizeDom(cuerpo.InnerHtml).Body!;

        // Styles are set after sanitizing because the sanitizer would strip them; setting rather
        // than appending overwrites any prior value, which keeps a second pass identical.
        foreach (var p in salida.QuerySelectorAll("p"))
            p.SetAttribute("style", "margin:0 0 12px 0");

        foreach (var a in salida.QuerySelectorAll("a"))
        {
            // This second scheme check also rejects https or mailto text that the sanitizer might
            // accept in other forms, such as relative hrefs, which have no scheme at all.
            if (!HrefPermitido(a.GetAttribute("href")))
                a.RemoveAttribute("href");
            // The colour goes on every anchor, including ones whose href was just removed, so link
            // text keeps the brand look.
            a.SetAttribute("style", "color:" + colorEnlace);
        }

        foreach (var l in salida.QuerySelectorAll("ul,ol"))
            l.SetAttribute("style", "margin:0 0 12px 20px;padding:0");

        return salida.InnerHtml;
    }

    /// <summary>
    /// ¿El HTML supera el tamaño o el nº de etiquetas máximo?
    /// Nº de etiquetas = apariciones de '&lt;' en el texto; el tamaño se mide en caracteres.
    /// </summary>
    internal static bool DemasiadoGrande(string html) =>
        html.Length > TamanoMaximo || html.AsSpan().Count('<') > EtiquetasMaximas;

    /// <summary>Protocolo de un <c>href</c>: solo <c>https://</c> y <c>mailto:</c>.</summary>
    private static bool HrefPermitido(string? href)
    {
        var h = href?.Trim() ?? "";
        return h.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || h.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Devuelve una función sin efectos laterales que aplica <see cref="Sanear"/> con los
    /// formatos dados y un color de marca.
    /// </summary>
    public static Func<string, string> Saneador(FormatoPermitido formatos, string colorEnlace = ColorPorDefecto)
        => html => Sanear(html, formatos, colorEnlace);

    /// <summary>
    /// Convierte HTML en una versión de texto plano razonable: respeta los bloques (<c>p</c>,
    /// <c>br</c>, <c>div</c>, listas) con saltos de línea, conserva los ítems de lista como
    /// "- …" y añade la propia dirección entre paréntesis tras un enlace, que es la manera
    /// honesta de mostrar adónde lleva un href en texto plano.
    /// </summary>
    /// <remarks>
    /// Devuelve vacío si el HTML excede los mismos controles de <see cref="Sanear"/>.
    /// script/style (y sus compañeros de vigilancia) se omiten por
    /// completo, no se ignoran etiqueta a etiqueta, los
    /// href de esquema prohibido/relativo se emiten sin la dirección, los comentarios no
    /// aportan nada y el resultado no acaba en blanco. Más allá de
    /// <see cref="ProfundidadMaxima"/> el recorrido es plano.
    /// </remarks>
    public static string ATexto(string html)
    {
        ArgumentNullException.ThrowIfNull(html);
        if (DemasiadoGrande(html))
            return "";

        var parser = new HtmlParser();
        // Same "<body>" prefix as in Sanear, so both methods see the fragment in an identical
        // tree.
        var doc = parser.ParseDocument("<body>" + html);
        var body = doc.Body!;
        var sb = new System.Text.StringBuilder();
        // Pending line breaks are held back and written only before the next text, so trailing
        // blocks never leave blank lines at the end.
        var pendiente = 0;

        void Salto(int lineas)
        {
            // Breaks before any text are dropped, so output never starts with blank lines.
            if (sb.Length > 0)
                pendiente = Math.Max(pendiente, lineas);
        }

        void Escribir(string texto)
        {
            if (texto.Length == 0)
                return;
            // Taking the maximum rather than the sum means a paragraph closing and another opening
            // give two newlines, not four.
            sb.Append('\n', pendiente);
            pendiente = 0;
            sb.Append(texto);
        }

        // Profundidad y recorrido se apilan juntos: más allá de <see cref="ProfundidadMaxima"/>
        // niveles se recorre plano, sin saltos de línea.
        var pila = new Stack<(AngleSharp.Dom.INode Nodo, int Profundidad, bool Cierra)>();
        // The body is pushed as an opening entry; each element opening pushes a closing entry of
        // itself before its children, so closings run after all descendants.
        pila.Push((body, 0, false));
        while (pila.TryPop(out var actual))
        {
            // Beyond the depth limit, block breaks, list dashes and link addresses are all
            // suppressed, but text is still emitted.
            var plano = actual.Profundidad > ProfundidadMaxima;

            if (actual.Nodo is AngleSharp.Dom.IText txt)
            {
                // Espacio en blanco entre saltos de bloque o saltos explícitos: puro
                // formato fuente, no contenido. El espacio
                // horizontal de verdad entre palabras sí se conserva y pesa lo mismo que
                // en un navegador (p.ej. el que separa dos <strong> seguidos).
                var data = Regex.Replace(txt.Data, @"\s+", " ");
                // Leading space is trimmed at the start of output or of a line so indentation in
                // the source does not show up as text.
                if (sb.Length == 0 || pendiente > 0 || sb[^1] == '\n')
                    data = data.TrimStart();
                Escribir(data);
                continue;
            }

            if (actual.Nodo is AngleSharp.Dom.IElement e)
            {
                switch (e.LocalName)
                {
                    // Contenido de transporte/sintaxis/vigilancia:
                    // se omite por completo, ni comprime espacios ni se recorre a la busca.
                    case "script":
                    case "iframe":
                    case "object":
                    case "style":
                    case "title":
                    case "embed":
                    case "head":
                    case "template":
                    case "noscript":
                    case "textarea":
                        continue;
                }

                var saltosInicio = 0;

                if (!plano)
                    saltosInicio = e.LocalName switch
                    {
                        "p" or "div" or "ul" or "ol" => 2,
                        "li" => 1,
                        _ => 0
                    };

                if (actual.Cierra)
                {
                    // href solo con protocolo permitido (https/mailto), igual que en
                    // Sanear: el texto plano no muestra href relativos ni de esquema
                    // prohibido (javascript:, data:).
                    if (!plano && e.LocalName == "a")
                    {
                        var href = e.GetAttribute("href");
                        if (href != null && HrefPermitido(href))
                            Escribir(" (" + href.Trim() + ")");
                    }
                    // Closing a block asks for the same number of breaks as opening it, so text
                    // after a paragraph starts two lines below.
                    Salto(saltosInicio);
                    continue;
                }

                if (e.LocalName == "br")
                {
                    // br writes its newline immediately instead of going through the pending
                    // count, so consecutive br elements add up.
                    if (!plano)
                        sb.Append('\n');
                    continue;
                }

                Salto(saltosInicio);
                if (!plano && e.LocalName == "li")
                    Escribir("- ");

                // The closing entry keeps the element's own depth; only its children go one level
                // deeper.
                pila.Push((e, actual.Profundidad, true));
            }

            // Children are pushed in reverse so the stack pops them in document order.
            for (var i = actual.Nodo.ChildNodes.Length - 1; i >= 0; i--)
                pila.Push((actual.Nodo.ChildNodes[i], actual.Profundidad + 1, false));
        }

        // Trim removes any space left after the last text, so the result never ends in whitespace.
        return sb.ToString().Trim();
    }
}
