using System.Buffers.Binary;

namespace Zenvaren.PlantillasCorreo;

/// <summary>
/// Reconocimiento de imágenes por su cabecera: formato real (los bytes se miran, no se confía en la
/// extensión ni en el Content-Type), dimensiones y nombre aleatorio seguro para guardarlas. Toda la
/// lectura trabaja con rangos acotados, sin asignar el archivo entero.
/// </summary>
public static class ImagenCorreo
{
    /// <summary>Tope de píxeles por imagen: dimensiones que asignarían más memoria se rechazan.</summary>
    public const long MaxPixeles = 40_000_000;

    /// <summary>Mensaje cuando no es JPEG, PNG, GIF ni WebP.</summary>
    public const string MensajeFormatoNoAdmitido = "Solo se admiten imágenes jpeg, png, gif o webp";

    /// <summary>Mensaje cuando la cabecera se reconoce pero las dimensiones no cuadran.</summary>
    public const string MensajeImagenNoValida = "La imagen no es válida o supera 40 megapíxeles";

    /// <summary>Reconoce la imagen con sus dimensiones o devuelve null si no es una imagen válida.</summary>
    public static InfoImagen? Reconocer(ReadOnlySpan<byte> cabecera) => Reconocer(cabecera, out _);

    /// <summary>
    /// Reconoce la imagen con dimensiones o devuelve null. Devuelve en <paramref name="error"/>
    /// <see cref="MensajeFormatoNoAdmitido"/> si el formato no es admitido o
    /// <see cref="MensajeImagenNoValida"/> si las dimensiones no cuadran o superan <see cref="MaxPixeles"/>.
    /// </summary>
    public static InfoImagen? Reconocer(ReadOnlySpan<byte> cabecera, out string? error)
    {
        error = null;
        if (Formato(cabecera) is not { } formato)
        {
            error = MensajeFormatoNoAdmitido;
            return null;
        }
        // The product is taken as long so that two large int sides cannot overflow before being
        // compared with MaxPixeles.
        if (Dimensiones(cabecera) is not var (ancho, alto) || ancho <= 0 || alto <= 0
            || (long)ancho * alto > MaxPixeles)
        {
            error = MensajeImagenNoValida;
            return null;
        }
        return new InfoImagen(formato, ancho, alto);
    }

    /// <summary>Nombre aleatorio con la extensión del formato («ab12…ef.png»); nunca nace del nombre del fichero.</summary>
    public static string NombreAleatorio(FormatoImagen formato)
        => $"{Guid.NewGuid():N}.{new InfoImagen(formato, 0, 0).Extension}";

    /// <summary>
    /// Formato de la imagen según su cabecera, o null si no es JPEG, PNG, GIF ni WebP.
    /// </summary>
    public static FormatoImagen? Formato(ReadOnlySpan<byte> b)
    {
        if (b.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }))
        {
            return FormatoImagen.Jpeg;
        }
        if (b.StartsWith(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }))
        {
            return FormatoImagen.Png;
        }
        if (b.StartsWith("GIF87a"u8) || b.StartsWith("GIF89a"u8))
        {
            return FormatoImagen.Gif;
        }
        return EsWebP(b) ? FormatoImagen.WebP : null;
    }

    /// <summary>Comprueba RIFF/WEBP y que el primer fragmento sea VP8X, VP8L o VP8 con longitud suficiente.</summary>
    private static bool EsWebP(ReadOnlySpan<byte> b)
    {
        // The RIFF size field in bytes 4-7 is not checked. Only the tags and the first chunk are.
        if (b.Length < 16 || !b[..4].SequenceEqual("RIFF"u8) || !b[8..12].SequenceEqual("WEBP"u8))
        {
            return false;
        }
        var fragmento = b[12..16];
        return (fragmento.SequenceEqual("VP8X"u8) && b.Length >= 30)
            || (fragmento.SequenceEqual("VP8L"u8) && b.Length >= 25)
            || (fragmento.SequenceEqual("VP8 "u8) && b.Length >= 30);
    }

    /// <summary>Ancho y alto leídos con validación suficiente como para asignar el lienzo sin riesgo.</summary>
    private static (int Ancho, int Alto)? Dimensiones(ReadOnlySpan<byte> b)
    {
        // PNG: el primer chunk es IHDR.
        if (b.Length >= 24 && b[0] == 0x89 && b[12..16].SequenceEqual("IHDR"u8))
        {
            // PNG stores width and height as unsigned 32-bit values. Clamping keeps a value above
            // int.MaxValue from turning negative when cast, so the pixel limit rejects it instead.
            return Acotar(BinaryPrimitives.ReadUInt32BigEndian(b[16..]), BinaryPrimitives.ReadUInt32BigEndian(b[20..]));
        }
        // GIF: tamaño del lienzo lógico, en little-endian.
        if (b.Length >= 10 && b[0] == 'G')
        {
            return (BinaryPrimitives.ReadUInt16LittleEndian(b[6..]), BinaryPrimitives.ReadUInt16LittleEndian(b[8..]));
        }
        // WebP: depende de la variante codificada en el fragmento.
        if (b.Length >= 16 && b[..4].SequenceEqual("RIFF"u8))
        {
            var fragmento = b[12..16];
            if (fragmento.SequenceEqual("VP8X"u8) && b.Length >= 30)
            {
                // VP8X stores width-1 and height-1 as 24-bit little-endian values, so 0x00 0x00
                // 0x00 gives 1 and the maximum is 16,777,216.
                return (1 + (b[24] | (b[25] << 8) | (b[26] << 16)), 1 + (b[27] | (b[28] << 8) | (b[29] << 16)));
            }
            // 0x2F is the VP8L signature byte. Without it the bits after it are not read as
            // dimensions.
            if (fragmento.SequenceEqual("VP8L"u8) && b.Length >= 25 && b[20] == 0x2F)
            {
                // Bits 0-13 hold width-1 and bits 14-27 hold height-1. For example, bits =
                // 0x0003_C0FF gives 256 × 16.
                var bits = BinaryPrimitives.ReadUInt32LittleEndian(b[21..]);
                return (1 + (int)(bits & 0x3FFF), 1 + (int)((bits >> 14) & 0x3FFF));
            }
            // These three bytes are the VP8 keyframe start code. Dimensions are only read when it
            // is present.
            if (fragmento.SequenceEqual("VP8 "u8) && b.Length >= 30 && b[23] == 0x9D && b[24] == 0x01 && b[25] == 0x2A)
            {
                // The top two bits of each 16-bit value hold the scale, so only the low 14 bits
                // count as the size.
                return (BinaryPrimitives.ReadUInt16LittleEndian(b[26..]) & 0x3FFF, BinaryPrimitives.ReadUInt16LittleEndian(b[28..]) & 0x3FFF);
            }
            return null;
        }
        // JPEG: recorre los marcadores hasta el SOF con las dimensiones, sin salirse del contenido.
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
        {
            int p = 2;
            while (b.Length - p >= 4 && b[p] == 0xFF)
            {
                var marcador = b[p + 1];
                // Extra 0xFF bytes before a marker are padding. Skipping one at a time keeps p
                // pointing at a 0xFF.
                if (marcador == 0xFF)
                {
                    p++;
                    continue;
                }
                // RST0-RST7 and TEM are stand-alone markers with no length field, so only their
                // two bytes are skipped.
                if ((marcador >= 0xD0 && marcador <= 0xD7) || marcador == 0x01)
                {
                    p += 2;
                    continue;
                }
                // Reaching EOI or SOS before any SOF means no dimensions can be found in the
                // header.
                if (marcador is 0xD9 or 0xDA)
                {
                    return null;
                }
                var longitud = BinaryPrimitives.ReadUInt16BigEndian(b[(p + 2)..]);
                // C4, C8 and CC share the SOF range but are not frames (DHT, JPG, DAC). They are
                // skipped like any other segment.
                var esSof = marcador is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC);
                if (esSof)
                {
                    // SOF stores height at offset 5 and width at offset 7, so the pair is swapped
                    // to return width first.
                    return b.Length - p < 9
                        ? null
                        : (BinaryPrimitives.ReadUInt16BigEndian(b[(p + 7)..]), BinaryPrimitives.ReadUInt16BigEndian(b[(p + 5)..]));
                }
                // The length counts its own two bytes. A value below 2 or past the end of the
                // buffer stops the walk, so p always moves forward and stays in bounds.
                if (longitud < 2 || longitud > b.Length - p - 2)
                {
                    return null;
                }
                p += 2 + longitud;
            }
        }
        return null;
    }

    private static (int Ancho, int Alto) Acotar(uint ancho, uint alto)
        => ((int)Math.Min(ancho, int.MaxValue), (int)Math.Min(alto, int.MaxValue));
}
