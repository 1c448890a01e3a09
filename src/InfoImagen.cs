namespace Zenvaren.PlantillasCorreo;

/// <summary>Dimensiones y formato de una imagen reconocida a partir de su cabecera.</summary>
public readonly record struct InfoImagen(FormatoImagen Formato, int Ancho, int Alto)
{
    /// <summary>Extensión de fichero asociada al formato («jpg», «png», «gif» o «webp»).</summary>
    public string Extension => Formato switch
    {
        FormatoImagen.Jpeg => "jpg",
        FormatoImagen.Png => "png",
        FormatoImagen.Gif => "gif",
        _ => "webp",
    };
}
