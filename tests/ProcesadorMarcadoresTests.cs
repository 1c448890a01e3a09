namespace Zenvaren.PlantillasCorreo.Tests;

public class ProcesadorMarcadoresTests
{
    private static readonly Dictionary<string, VariableCatalogo> Catalogo = new()
    {
        ["nombre"] = new("nombre", "Nombre", TipoVariable.Texto, "Ana"),
        ["cuerpo"] = new("cuerpo", "Cuerpo", TipoVariable.ContenidoEnriquecido, "<p>Hola</p>"),
    };

    private static Dictionary<string, string> Valores(string nombre = "A<&\"B", string cuerpo = "<p>Hola <b>todos</b><script>x()</script></p>")
        => new() { ["nombre"] = nombre, ["cuerpo"] = cuerpo };

    [Fact]
    public void SustituirHtml_EscapaElTextoYSaneaElContenidoEnriquecido()
    {
        var r = ProcesadorMarcadores.SustituirHtml("<p title=\"{{nombre}}\">{{nombre}}</p>{{{cuerpo}}}",
            Catalogo, Valores(), SaneadorContenido.Saneador(FormatoPermitido.Todos));

        Assert.Equal("<p title=\"A&lt;&amp;&quot;B\">A&lt;&amp;&quot;B</p>"
            + "<p style=\"margin:0 0 12px 0\">Hola <b>todos</b></p>", r.Texto);
        Assert.Empty(r.Incidencias);
    }

    [Fact]
    public void SustituirTexto_DejaLosValoresTalCualYElEnriquecidoComoTexto()
    {
        var r = ProcesadorMarcadores.SustituirTexto("Hola {{nombre}}:\n{{{cuerpo}}}", Catalogo, Valores(),
            SaneadorContenido.ATexto);

        Assert.Equal("Hola A<&\"B:\nHola todos", r.Texto);
        Assert.Empty(r.Incidencias);
    }

    [Fact]
    public void SustituirAsunto_DejaElAsuntoEnUnaLinea()
    {
        var r = ProcesadorMarcadores.SustituirAsunto("Cita de {{nombre}}", Catalogo, Valores("Ana\r\nBcc: otro"));

        Assert.Equal("Cita de Ana  Bcc: otro", r.Texto);
        Assert.Empty(r.Incidencias);
    }
}
