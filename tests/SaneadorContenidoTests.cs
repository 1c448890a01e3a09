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

        Assert.Equal("<p style=\"margin:0 0 12px 0\">Hola <b>mundo</b> "
            + "<a href=\"https://sede.es\" style=\"color:#123456\">sede</a> <a style=\"color:#123456\">mal</a></p>", html);
    }

    [Fact]
    public void ATexto_SeparaLosBloquesYMuestraLaDireccionDelEnlace()
    {
        var texto = SaneadorContenido.ATexto(
            "<p>Uno <b>dos</b></p><ul><li>a</li><li>b</li></ul><p>Ver <a href=\"https://sede.es\">sede</a></p>");

        Assert.Equal("Uno dos\n\n- a\n- b\n\nVer sede (https://sede.es)", texto);
    }
}
