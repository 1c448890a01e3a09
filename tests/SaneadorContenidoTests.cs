/*
 * Tests SaneadorContenido, whose Sanear keeps only the tags of the requested formats, adds inline
 * styles and colors links, and whose ATexto turns HTML into readable plain text. Both reject
 * oversized input by returning an empty string and throw on null. Sanear must give the same result
 * when it is applied to its own output.
 */
namespace Zenvaren.PlantillasCorreo.Tests;

public class SaneadorContenidoTests
{
    [Fact]
    public void Sanear_QuitaLoPeligrosoYDaAlEnlaceElColorDeMarca()
    {
        var html = SaneadorContenido.Sanear(
            "<p>Hola <b>mundo</b> <a href=\"https://sede.es\" onclick=\"robar()\">sede</a> "
            + "<a href=\"javascript:alert(1)\">mal</a><script>alert(1)</script></p>",
            FormatoPermitido.Todos, "#123456");

        // The onclick and the script disappear; the javascript link keeps its text but loses its
        // href, and both links take the given color.
        Assert.Equal("<p style=\"margin:0 0 12px 0\">Hola <b>mundo</b> "
            + "<a href=\"https://sede.es\" style=\"color:#123456\">sede</a> <a style=\"color:#123456\">mal</a></p>", html);
    }

    [Fact]
    public void ATexto_SeparaLosBloquesYMuestraLaDireccionDelEnlace()
    {
        var texto = SaneadorContenido.ATexto(
            "<p>Uno <b>dos</b></p><ul><li>a</li><li>b</li></ul><p>Ver <a href=\"https://sede.es\">sede</a></p>");

        // Blocks are separated by a blank line, list items start with a dash, and a link's address
        // follows its text in parentheses.
        Assert.Equal("Uno dos\n\n- a\n- b\n\nVer sede (https://sede.es)", texto);
    }

    [Theory]
    [InlineData(FormatoPermitido.Parrafo, "<p><b>x</b> <a href=\"https://a.es\">y</a></p><ul><li>z</li></ul>",
        "<p style=\"margin:0 0 12px 0\">x y</p>z")]
    [InlineData(FormatoPermitido.Lista, "<ol><li><i>z</i></li></ol>", "<ol style=\"margin:0 0 12px 20px;padding:0\"><li>z</li></ol>")]
    [InlineData(FormatoPermitido.Todos, "<h2>Título</h2>", "Título")]
    public void Sanear_SoloQuedanLasEtiquetasDeLosFormatosPedidos(FormatoPermitido formatos, string html, string esperado)
        => Assert.Equal(esperado, SaneadorContenido.Sanear(html, formatos));

    [Theory]
    [InlineData("<a href=\"https://a.es\">a</a>", "rojo", "<a href=\"https://a.es\" style=\"color:#175F6C\">a</a>")]
    [InlineData("<a href=\"/expedientes\">a</a>", "#abc", "<a style=\"color:#abc\">a</a>")]
    public void Sanear_ColoreaCadaEnlaceYQuitaLosHrefNoPermitidos(string html, string color, string esperado)
        => Assert.Equal(esperado, SaneadorContenido.Sanear(html, FormatoPermitido.Enlace, color));

    [Fact]
    public void Sanear_EsIdempotente()
    {
        var una = SaneadorContenido.Sanear("<div><p class=\"x\">a &amp; b<br><a href=\"mailto:a@b.es\" title=\"t\">m</a>"
            + "<ul><li><strong>c</strong><em>d</em></li></ul></div><!-- c -->", FormatoPermitido.Todos);

        Assert.Equal(una, SaneadorContenido.Sanear(una, FormatoPermitido.Todos));
    }

    [Theory]
    [InlineData(SaneadorContenido.TamanoMaximo + 1, "a")]
    [InlineData(10_001, "<")]
    public void DemasiadoGrande_DaVacio(int veces, string trozo)
    {
        var html = string.Concat(Enumerable.Repeat(trozo, veces));

        Assert.Equal("", SaneadorContenido.Sanear(html, FormatoPermitido.Todos));
        Assert.Equal("", SaneadorContenido.ATexto(html));
        Assert.NotEqual("", SaneadorContenido.ATexto(html[1..]));
    }

    [Fact]
    public void Null_LanzaArgumentNullException()
    {
        Assert.Throws<ArgumentNullException>(() => SaneadorContenido.Sanear(null!, FormatoPermitido.Todos));
        Assert.Throws<ArgumentNullException>(() => SaneadorContenido.ATexto(null!));
    }

    [Fact]
    public void ATexto_OmiteScriptStyleYLaDireccionNoPermitidaSinBlancoAlFinal()
    {
        // Style and script contents are dropped, a disallowed link shows only its text, and
        // trailing blanks and empty paragraphs leave nothing behind.
        var texto = SaneadorContenido.ATexto("<style>p{}</style><p>a <a href=\"javascript:x()\">j</a></p>"
            + "<script>var s;</script>\n <p> </p>\n");

        Assert.Equal("a j", texto);
    }
}
