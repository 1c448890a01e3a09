using System.Text.RegularExpressions;

namespace Zenvaren.PlantillasCorreo.Tests;

public class ImagenCorreoTests
{
    [Fact]
    public void Reconocer_LeeUnPngYNombreAleatorioLeDaSuExtension()
    {
        var png = Convert.FromHexString("89504E470D0A1A0A0000000D49484452" + "0000012C" + "000000C8");

        var info = ImagenCorreo.Reconocer(png, out var error);

        Assert.Null(error);
        Assert.Equal(new InfoImagen(FormatoImagen.Png, 300, 200), info);
        Assert.Matches(new Regex("^[0-9a-f]{32}\\.png$"), ImagenCorreo.NombreAleatorio(info!.Value.Formato));
    }
}
