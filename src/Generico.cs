using System;

namespace Zenvaren.PlantillasCorreo;

/// <summary>Tipo de una variable del catalogo.</summary>
/// <remarks>
/// Los valores numericos viajan en el contrato del motor de reglas y su JSON: no se
/// renumeran. Un tipo nuevo va al final.
/// </remarks>
public enum TipoVariable
{
    /// <summary>Texto escapado al combinar.</summary>
    Texto = 0,

    /// <summary>Destino de enlace: la gestion deriva el texto exacto.</summary>
    Enlace = 1,

    /// <summary>Fecha, a formatear por la gestion.</summary>
    Fecha = 2,

    /// <summary>Importe, a formatear por la gestion.</summary>
    Importe = 3,

    /// <summary>Numero, a formatear por la gestion.</summary>
    Numero = 4,

    /// <summary>
    /// HTML del editor WYSIWYG de la tarea. Lo saneara la gestion antes de combinarla;
    /// aqui llega tal cual.
    /// </summary>
    ContenidoEnriquecido = 5
}

/// <summary>
/// Una variable del catalogo: opaca para el core, significativa para la gestion.
/// </summary>
/// <remarks>
/// <para>
/// La clave sale del <b>catalogo de variables de tarea</b> del propio proyecto, que no
/// pasa por aqui: el core combina por la clave del <c>CampoPeticion</c>; saber de que
/// tabla viene es deber del paso que prepara el combina, de la gestion y ajeno al core.
/// </para>
/// <para>
/// El <c>Tipo</c> si determina el tratamiento: <c>ContenidoEnriquecido</c> lo sanea la
/// gestion y un enlace lleva su texto derivado. Ese sanear es tambien el cerco
/// por el que el HTML de una variable del editor sobrevive al escapado.
/// </para>
/// </remarks>
/// <param name="Clave"><c>CampoPeticion.Clave</c>: la llave del combina.</param>
/// <param name="Etiqueta">Nombre en pantalla, p. ej. "Importe adjudicado".</param>
/// <param name="Tipo">Como tratarla al combinar.</param>
/// <param name="Ejemplo">Valor de ejemplo de la vista previa.</param>
/// <param name="Grupo">Agrupacion en la pantalla de gestion.</param>
/// <param name="Descripcion">Ayuda puntual. El pie lo cubren Id y Nombre.</param>
public sealed record VariableCatalogo(
    string Clave,
    string Etiqueta,
    TipoVariable Tipo,
    string Ejemplo,
    string? Grupo = null,
    string? Descripcion = null);


/// <summary>Formato de imagen.</summary>
public enum FormatoImagen
{
    /// <summary>
    /// Values are explicit so reordering members does not change stored numbers.
    /// </summary>
    Jpeg = 0,
    Png = 1,
    Gif = 2,
    WebP = 3
}

/// <summary>
/// Formatos gramaticales permitidos para el contenido enriquecido. La imagen
/// ("https-only") no entra: los mail clients la bloquean sin permiso del usuario y abre la
/// puerta al pixel de seguimiento, que se pierde silenciosamente sin ningún aviso al
/// usuario.
/// </summary>
[Flags]
public enum FormatoPermitido
{
    /// <summary>
    /// Ninguno is zero so HasFlag checks on it always succeed; it must not be passed to HasFlag as
    /// a test for a format.
    /// </summary>
    Ninguno = 0,
    /// <summary>
    /// Each format is a distinct bit so any combination can be stored in one value and tested with
    /// HasFlag.
    /// </summary>
    Parrafo = 1 << 0,
    Negrita = 1 << 1,
    Cursiva = 1 << 2,
    Lista = 1 << 3,
    Enlace = 1 << 4,
    Todos = Parrafo | Negrita | Cursiva | Lista | Enlace
}
