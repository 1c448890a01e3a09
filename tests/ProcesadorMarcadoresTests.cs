/*
 * Tests ProcesadorMarcadores filling {{key}} and {{{key}}} markers in HTML, plain text and
 * subjects. Each result carries the filled text and a list of incidents. When a marker cannot be
 * filled, it is replaced by nothing and one incident is recorded, which names the marker or key
 * and gives the reason. In HTML the replacement depends on the surrounding context: element
 * content, a quoted attribute, a URL, a style, or places where no value is accepted.
 */
namespace Zenvaren.PlantillasCorreo.Tests;

public class ProcesadorMarcadoresTests
{
    /// <summary>
    /// fecha is in the catalog but never in Valores, so it produces the missing-value incident.
    /// </summary>
    private static readonly Dictionary<string, VariableCatalogo> Catalogo = new()
    {
        ["nombre"] = new("nombre", "Nombre", TipoVariable.Texto, "Ana"),
        ["cuerpo"] = new("cuerpo", "Cuerpo", TipoVariable.ContenidoEnriquecido, "<p>Hola</p>"),
        ["fecha"] = new("fecha", "Fecha", TipoVariable.Fecha, "1 de enero"),
    };

    /// <summary>
    /// The default name holds every HTML-special character, and the default rich body hides a
    /// script inside allowed tags.
    /// </summary>
    private static Dictionary<string, string> Valores(string nombre = "A<&\"B", string cuerpo = "<p>Hola <b>todos</b><script>x()</script></p>")
        => new() { ["nombre"] = nombre, ["cuerpo"] = cuerpo };

    [Fact]
    public void SustituirHtml_EscapaElTextoYSaneaElContenidoEnriquecido()
    {
        var r = ProcesadorMarcadores.SustituirHtml("<p title=\"{{nombre}}\">{{nombre}}</p>{{{cuerpo}}}",
            Catalogo, Valores(), SaneadorContenido.Saneador(FormatoPermitido.Todos));

        // The same value is escaped alike in an attribute and in content, and the sanitizer adds a
        // margin style to the paragraph and drops the script.
        Assert.Equal("<p title=\"A&lt;&amp;&quot;B\">A&lt;&amp;&quot;B</p>"
            + "<p style=\"margin:0 0 12px 0\">Hola <b>todos</b></p>", r.Texto);
        Assert.Empty(r.Incidencias);
    }

    [Fact]
    public void SustituirTexto_DejaLosValoresTalCualYElEnriquecidoComoTexto()
    {
        var r = ProcesadorMarcadores.SustituirTexto("Hola {{nombre}}:\n{{{cuerpo}}}", Catalogo, Valores(),
            SaneadorContenido.ATexto);

        // Plain text keeps the value's special characters untouched, and the rich body loses its
        // tags and its script text.
        Assert.Equal("Hola A<&\"B:\nHola todos", r.Texto);
        Assert.Empty(r.Incidencias);
    }

    [Fact]
    public void SustituirAsunto_DejaElAsuntoEnUnaLinea()
    {
        var r = ProcesadorMarcadores.SustituirAsunto("Cita de {{nombre}}", Catalogo, Valores("Ana\r\nBcc: otro"));

        // The CR and the LF each become one space, which gives the two spaces before Bcc and keeps
        // the subject on one line.
        Assert.Equal("Cita de Ana  Bcc: otro", r.Texto);
        Assert.Empty(r.Incidencias);
    }

    [Theory]
    [InlineData("<a href={{nombre}}>", "{{nombre}}", "sin comillas")]
    [InlineData("<{{nombre}}>", "{{nombre}}", "nombre de etiqueta")]
    [InlineData("<p {{nombre}}>", "{{nombre}}", "nombre de atributo")]
    [InlineData("<!-- {{nombre}} --><p>", "{{nombre}}", "comentario")]
    [InlineData("<script>{{nombre}}</script>", "{{nombre}}", "<script>")]
    [InlineData("<STYLE>a{}</STYLE><style>{{nombre}}</style >", "{{nombre}}", "<style>")]
    [InlineData("<textarea>{{nombre}}</textarea>", "{{nombre}}", "<textarea>")]
    [InlineData("<title>{{nombre}}</title>", "{{nombre}}", "<title>")]
    [InlineData("<svg></svg><p>{{nombre}}", "{{nombre}}", "no determinable")]
    [InlineData("<math></math>{{nombre}}", "{{nombre}}", "no determinable")]
    [InlineData("<![CDATA[x]]>{{nombre}}", "{{nombre}}", "no determinable")]
    [InlineData("<p title=\"{{{cuerpo}}}\">", "{{{cuerpo}}}", "dentro de una etiqueta")]
    [InlineData("<p onclick=\"{{nombre}}\">", "{{nombre}}", "en onclick")]
    [InlineData("<img srcset=\"{{nombre}}\">", "{{nombre}}", "en srcset")]
    public void SustituirHtml_RechazaElMarcadorDondeElContextoNoLoAdmite(string plantilla, string marcador, string motivo)
    {
        var r = ProcesadorMarcadores.SustituirHtml(plantilla, Catalogo, Valores(), SaneadorContenido.Saneador(FormatoPermitido.Todos));

        Assert.Equal(plantilla.Replace(marcador, ""), r.Texto);
        var incidencia = Assert.Single(r.Incidencias);
        Assert.StartsWith(marcador + ": ", incidencia);
        Assert.Contains(motivo, incidencia);
    }

    /// <summary>
    /// Only https, mailto and tel survive in URL attributes. A javascript scheme split between the
    /// template and the value is still emptied, and mailto is refused in img src.
    /// </summary>
    [Theory]
    [InlineData("<a href=\"{{nombre}}\">", "javascript:alert(1)", "<a href=\"\">")]
    [InlineData("<a href='java{{nombre}}'>", "script:alert(1)", "<a href=''>")]
    [InlineData("<a href=\"{{nombre}}", "\tjavascript:alert(1)", "<a href=\"")]
    [InlineData("<img src=\"mailto:{{nombre}}\">", "a@b.es", "<img src=\"\">")]
    [InlineData("<a href=\"mailto:{{nombre}}\">", "a@b.es", "<a href=\"mailto:a@b.es\">")]
    [InlineData("<a href=\"tel:{{nombre}}\">", "+34900", "<a href=\"tel:+34900\">")]
    [InlineData("<img src=\" {{nombre}}\">", "HTTPS://a.es", "<img src=\" HTTPS://a.es\">")]
    public void SustituirHtml_VaciaLaUrlQueNoEsHttps(string plantilla, string valor, string esperado)
    {
        // No sanitizer is passed, which is enough because only double-brace markers appear.
        var r = ProcesadorMarcadores.SustituirHtml(plantilla, Catalogo, Valores(valor));

        Assert.Equal(esperado, r.Texto);
        // The expected incident count follows from the output: no incident when the trimmed value
        // appears in it, one when it was emptied.
        Assert.Equal(esperado.Contains(valor.Trim()) ? 0 : 1, r.Incidencias.Count);
    }

    /// <summary>
    /// A value is only allowed in a style when it forms the whole value of a simple declaration;
    /// glued to other text, alone without a property, or containing url() it is emptied.
    /// </summary>
    [Theory]
    [InlineData("<p style=\"color: {{nombre}} ;margin:0\">", "red", "<p style=\"color: red ;margin:0\">")]
    [InlineData("<p style=\"color:{{nombre}}\">", "#0a0B0c", "<p style=\"color:#0a0B0c\">")]
    [InlineData("<p style=\"{{nombre}}\">", "red", "<p style=\"\">")]
    [InlineData("<p style=\"color:x{{nombre}}\">", "red", "<p style=\"color:x\">")]
    [InlineData("<p style=\"color:{{nombre}} x\">", "red", "<p style=\"color: x\">")]
    [InlineData("<p style=\"background:{{nombre}}\">", "url(x)", "<p style=\"background:\">")]
    public void SustituirHtml_EnStyleSoloUnaDeclaracionSimpleEntera(string plantilla, string valor, string esperado)
    {
        var r = ProcesadorMarcadores.SustituirHtml(plantilla, Catalogo, Valores(valor));

        Assert.Equal(esperado, r.Texto);
        Assert.Equal(esperado.Contains(valor) ? 0 : 1, r.Incidencias.Count);
    }

    [Fact]
    public void SustituirHtml_ElInteriorDeUnComentarioCondicionalEsContenido()
    {
        // Markup inside a conditional comment is treated as content, so markers there are filled
        // as usual.
        var r = ProcesadorMarcadores.SustituirHtml("<!--[if mso]><b>{{nombre}}</b><![endif]--><p>{{nombre}}</p>", Catalogo, Valores("Ana"));

        Assert.Equal("<!--[if mso]><b>Ana</b><![endif]--><p>Ana</p>", r.Texto);
        Assert.Empty(r.Incidencias);
    }

    [Theory]
    [InlineData("<p>{{otra}}</p>", true, "<p></p>", "otra: variable desconocida en el catálogo.")]
    [InlineData("{{fecha}}", true, "", "fecha: variable sin valor.")]
    [InlineData("{{{nombre}}}", true, "", "{{{nombre}}}: la variable no es de contenido enriquecido.")]
    [InlineData("{{{cuerpo}}}", false, "", "{{{cuerpo}}}: no hay saneador de contenido enriquecido.")]
    [InlineData("{{{{cuerpo}}}}", true, "{{{{cuerpo}}}}", null)]
    public void SustituirHtml_IncidenciasDeLasVariables(string plantilla, bool conSaneador, string esperado, string? incidencia)
    {
        var r = ProcesadorMarcadores.SustituirHtml(plantilla, Catalogo, Valores(),
            conSaneador ? SaneadorContenido.Saneador(FormatoPermitido.Todos) : null);

        Assert.Equal(esperado, r.Texto);
        Assert.Equal(incidencia is null ? [] : [incidencia], r.Incidencias);
    }

    [Theory]
    [InlineData(false, false, "<p>Hola</p>", "{{{cuerpo}}}: no se admite contenido enriquecido en este texto.")]
    [InlineData(true, false, "<p>Hola</p>", "{{{cuerpo}}}: no se admite contenido enriquecido en el asunto.")]
    [InlineData(false, true, null, "{{{cuerpo}}}: contenido enriquecido demasiado grande.")]
    public void SustituirTextoYAsunto_RechazanElEnriquecidoQueNoCabe(bool asunto, bool conConversor, string? cuerpo, string incidencia)
    {
        // A null cuerpo selects TamanoMaximo + 1 letters, one over the converter's limit.
        var valores = Valores(cuerpo: cuerpo ?? new string('a', SaneadorContenido.TamanoMaximo + 1));

        var r = asunto
            ? ProcesadorMarcadores.SustituirAsunto("A{{{cuerpo}}}", Catalogo, valores)
            : ProcesadorMarcadores.SustituirTexto("A{{{cuerpo}}}", Catalogo, valores, conConversor ? SaneadorContenido.ATexto : null);

        // In all three cases the rich marker becomes empty, and only the leading A remains.
        Assert.Equal("A", r.Texto);
        Assert.Equal([incidencia], r.Incidencias);
    }
}
