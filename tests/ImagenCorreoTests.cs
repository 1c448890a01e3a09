/*
 * Tests how ImagenCorreo.Reconocer reads the format and the pixel size from the first bytes of an
 * image, with or without an error message. It also tests that NombreAleatorio builds a file name
 * that matches the format. The values in each case are the ones the test asserts.
 */
using System.Text.RegularExpressions;

namespace Zenvaren.PlantillasCorreo.Tests;

public class ImagenCorreoTests
{
    [Fact]
    public void Reconocer_LeeUnPngYNombreAleatorioLeDaSuExtension()
    {
        // Only the signature and the header are given, which is enough for Reconocer to report the
        // format and the size.
        var png = Convert.FromHexString("89504E470D0A1A0A0000000D49484452" + "0000012C" + "000000C8");

        var info = ImagenCorreo.Reconocer(png, out var error);

        Assert.Null(error);
        Assert.Equal(new InfoImagen(FormatoImagen.Png, 300, 200), info);
        // The name is 32 lowercase hex characters followed by the extension of the recognized
        // format.
        Assert.Matches(new Regex("^[0-9a-f]{32}\\.png$"), ImagenCorreo.NombreAleatorio(info!.Value.Formato));
    }

    [Theory]
    [InlineData("474946383961" + "4001" + "2000", FormatoImagen.Gif, 320, 32)]
    [InlineData("FFD8" + "FFE000040000" + "FFFF" + "C0001108" + "00C8" + "012C" + "03", FormatoImagen.Jpeg, 300, 200)]
    [InlineData("524946460000000057454250" + "56503820" + "00000000" + "000000" + "9D012A" + "2C41" + "C880", FormatoImagen.WebP, 300, 200)]
    [InlineData("524946460000000057454250" + "5650384C" + "00000000" + "2F" + "FFC00300", FormatoImagen.WebP, 256, 16)]
    [InlineData("524946460000000057454250" + "56503858" + "00000000" + "00000000" + "2B0100" + "C70000", FormatoImagen.WebP, 300, 200)]
    public void Reconocer_LeeElTamanoDeCadaFormato(string hex, FormatoImagen formato, int ancho, int alto)
        => Assert.Equal(new InfoImagen(formato, ancho, alto), ImagenCorreo.Reconocer(Convert.FromHexString(hex)));

    [Theory]
    [InlineData("424D3600000000000000", ImagenCorreo.MensajeFormatoNoAdmitido)]
    [InlineData("FFD8" + "FFE000040000" + "FFC0001108" + "00C8", ImagenCorreo.MensajeImagenNoValida)]
    [InlineData("FFD8" + "FFE000100000", ImagenCorreo.MensajeImagenNoValida)]
    [InlineData("89504E470D0A1A0A0000000D58585858" + "0000012C" + "000000C8", ImagenCorreo.MensajeImagenNoValida)]
    [InlineData("89504E470D0A1A0A0000000D49484452" + "00002710" + "00001389", ImagenCorreo.MensajeImagenNoValida)]
    public void Reconocer_DaElMotivoCuandoNoLaAdmite(string hex, string mensaje)
    {
        Assert.Null(ImagenCorreo.Reconocer(Convert.FromHexString(hex), out var error));
        Assert.Equal(mensaje, error);
    }
}
