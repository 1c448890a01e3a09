/*
 * Builds a catalog of template variables and the values for one send, then fills a subject, an
 * HTML body and a plain-text body through ProcesadorMarcadores and prints each result followed by
 * its incidents.
 */
using Zenvaren.PlantillasCorreo;

// La parte del llamador: el catálogo de variables de la plantilla y sus valores para este envío.
var catalogo = new Dictionary<string, VariableCatalogo>
{
    ["nombre"] = new("nombre", "Nombre", TipoVariable.Texto, "Ana Pérez"),
    ["enlace"] = new("enlace", "Enlace al expediente", TipoVariable.Enlace, "https://sede.ejemplo.es/expedientes/1"),
    ["detalle"] = new("detalle", "Detalle", TipoVariable.ContenidoEnriquecido, "<p>Detalle</p>"),
};
var valores = new Dictionary<string, string>
{
    ["nombre"] = "Ana Pérez",
    ["enlace"] = "https://sede.ejemplo.es/expedientes/2026-0042",
    ["detalle"] = "<p>Debe aportar el <b>certificado</b> antes del día 20.</p><script>alert(1)</script>",
};
// Double braces insert a plain value, while triple braces insert rich content that needs the
// sanitizer or converter passed to each call.
const string cuerpoHtml = "<p>Estimada {{nombre}}:</p>{{{detalle}}}<p><a href=\"{{enlace}}\">Ver el expediente</a></p>";
const string cuerpoTexto = "Estimada {{nombre}}:\n\n{{{detalle}}}\n\nVer el expediente: {{enlace}}";

Mostrar("Asunto", ProcesadorMarcadores.SustituirAsunto("Su expediente, {{nombre}}", catalogo, valores));
// With every format allowed, the tests show detalle keeps its paragraph and bold but loses its
// script element.
Mostrar("HTML", ProcesadorMarcadores.SustituirHtml(cuerpoHtml, catalogo, valores,
    SaneadorContenido.Saneador(FormatoPermitido.Todos)));
// ATexto turns the rich value into plain text, so detalle arrives here without tags.
Mostrar("Texto", ProcesadorMarcadores.SustituirTexto(cuerpoTexto, catalogo, valores, SaneadorContenido.ATexto));

// Prints the filled text, then one line per incident; an empty incident list prints nothing extra.
static void Mostrar(string parte, ResultadoSustitucion r)
{
    Console.WriteLine($"== {parte} ==");
    Console.WriteLine(r.Texto);
    foreach (var incidencia in r.Incidencias)
        Console.WriteLine($"Incidencia: {incidencia}");
    Console.WriteLine();
}
