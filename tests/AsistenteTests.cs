/*
 * Tests the assistant flow of AsistenteCorreo. A Validar method checks raw form input and yields
 * either a request or an error message. A Mensajes method turns that request into a system message
 * and a user message. An Interpretar method pulls the usable JSON out of the model's reply. Every
 * failing validation must leave the request null, and a reply with nothing usable must give null.
 */
using System.Text.Json;

namespace Zenvaren.PlantillasCorreo.Tests;

public class AsistenteTests
{
    private const string Variables = "[{\"clave\":\"nombre\",\"etiqueta\":\"Nombre\"}]";

    [Fact]
    public void MejorarConIA_DeLaPeticionALaRespuesta()
    {
        // The text arrives as spaced JSON, and the user message below holds it compacted, so
        // validation re-serializes it rather than copying it.
        var error = AsistenteCorreo.ValidarMejorar("[ {\"tipo\": \"texto\", \"texto\": \"hola\"} ]", "tono", "formal",
            Variables, out var peticion);
        Assert.Null(error);

        var mensajes = AsistenteCorreo.MensajesMejorar(peticion!);

        Assert.Equal(["system", "user"], mensajes.Select(m => m.Rol));
        Assert.Contains("Reescribe el texto con un tono formal.", mensajes[0].Contenido);
        // The user message is one JSON object with the compacted text first and the variable list
        // second.
        Assert.Equal("{\"texto\":[{\"tipo\":\"texto\",\"texto\":\"hola\"}],"
            + "\"variables\":[{\"clave\":\"nombre\",\"etiqueta\":\"Nombre\"}]}", mensajes[1].Contenido);
        // The brackets inside the think block and the prose around the array are ignored; only the
        // array is returned, compacted.
        Assert.Equal("[{\"tipo\":\"texto\",\"texto\":\"Buenos días\"}]", AsistenteCorreo.InterpretarMejorar(
            "<think>¿uso [corchetes]?</think>Aquí está: [ {\"tipo\": \"texto\", \"texto\": \"Buenos días\"} ] Listo."));
    }

    [Fact]
    public void ProponerUnCorreo_DeLaPeticionALaPropuesta()
    {
        // The description is trimmed at both ends, but its inner newline and quotes are kept.
        var error = AsistenteCorreo.ValidarProponer("  Aviso de \"cita\"\ncon fecha  ", "aviso", "cercano", Variables,
            out var peticion);
        Assert.Null(error);
        Assert.Equal("Aviso de \"cita\"\ncon fecha", peticion!.Descripcion);

        var mensajes = AsistenteCorreo.MensajesProponer(peticion);

        Assert.Contains("en tono cercano", mensajes[0].Contenido);
        // The quotes and the newline come out JSON-escaped, and the Parse call checks that the
        // whole user message is valid JSON.
        Assert.StartsWith("{\"descripcion\":\"Aviso de \\\"cita\\\"\\ncon fecha\",\"variables\":[", mensajes[1].Contenido);
        using var _ = JsonDocument.Parse(mensajes[1].Contenido);
        var propuesta = AsistenteCorreo.InterpretarProponer(
            "{\"asunto\": \" Su cita \", \"documento\": {\"version\": 1, \"bloques\": []}}");
        // The subject is trimmed and written after the document in the ToJson output.
        Assert.Equal("{\"documento\":{\"version\":1,\"bloques\":[]},\"asunto\":\"Su cita\"}", propuesta!.ToJson());
    }

    /// <summary>
    /// One message covers an empty array, text that is too long, a number that overflows, and JSON
    /// that is cut short.
    /// </summary>
    private const string ErrorTexto = "El texto debe ser un array de tramos no vacío (máx. 6000 caracteres)";

    [Theory]
    [InlineData("[]", "mejorar", null, "", ErrorTexto)]
    [InlineData("[\"LARGO\"]", "mejorar", null, "", ErrorTexto)]
    [InlineData("[1e400]", "mejorar", null, "", ErrorTexto)]
    [InlineData("[1", "mejorar", null, "", ErrorTexto)]
    [InlineData("[1]", "Mejorar", null, "", "Acción no válida")]
    [InlineData("[1]", "mejorar", "serio", "", "Tono no válido")]
    [InlineData("[1]", "tono", null, "", "La acción tono necesita un tono")]
    [InlineData("[1]", "mejorar", null, "{\"clave\":\"a\"}", "Variables no válidas")]
    [InlineData("[1]", "mejorar", null, "MUCHAS", "Variables no válidas")]
    [InlineData("[1]", "mejorar", null, "[{\"clave\":\"a-b\"}]", "Variables no válidas")]
    [InlineData("[1]", "mejorar", null, "[{\"clave\":", "Variables no válidas")]
    public void ValidarMejorar_DaCadaError(string texto, string accion, string? tono, string variables, string error)
    {
        // LARGO becomes MaxTexto - 3 letters; with the brackets and quotes around them the input
        // is MaxTexto + 1 characters long, one over the limit.
        texto = texto.Replace("LARGO", new string('a', AsistenteCorreo.MaxTexto - 3));
        // MaxVariables + 1 entries, v0 upward, one more than allowed.
        var muchas = Enumerable.Range(0, AsistenteCorreo.MaxVariables + 1).Select(i => $"{{\"clave\":\"v{i}\"}}");
        variables = variables.Replace("MUCHAS", "[" + string.Join(",", muchas) + "]");

        Assert.Equal(error, AsistenteCorreo.ValidarMejorar(texto, accion, tono, variables, out var peticion));
        Assert.Null(peticion);
    }

    [Theory]
    [InlineData(" \n ", "aviso", "formal", "La descripción es obligatoria (máx. 2000 caracteres)")]
    [InlineData("LARGA", "aviso", "formal", "La descripción es obligatoria (máx. 2000 caracteres)")]
    [InlineData("Un aviso", "carta", "formal", "Tipo no válido")]
    [InlineData("Un aviso", "aviso", "serio", "Tono no válido")]
    public void ValidarProponer_DaCadaError(string descripcion, string tipo, string tono, string error)
    {
        // A leading space plus MaxDescripcion + 1 letters, so the text is still too long after
        // trimming.
        descripcion = descripcion.Replace("LARGA", " " + new string('a', AsistenteCorreo.MaxDescripcion + 1));

        Assert.Equal(error, AsistenteCorreo.ValidarProponer(descripcion, tipo, tono, "", out var peticion));
        Assert.Null(peticion);
    }

    [Fact]
    public void Variables_EnBlancoNoHayYLasEtiquetasSeSanean()
    {
        // A blank variables string means no variables, not invalid JSON.
        Assert.Null(AsistenteCorreo.ValidarProponer("Un aviso", "aviso", "formal", " ", out var sinVariables));
        Assert.Empty(sinVariables!.Variables);

        var larga = new string('x', 90);
        Assert.Null(AsistenteCorreo.ValidarProponer("Un aviso", "aviso", "formal",
            $"[{{\"clave\":\"fecha\",\"etiqueta\":\"Fecha\\t<b>cita\"}},{{\"clave\":\"b\",\"etiqueta\":\"{larga}\"}},"
            + "{\"clave\":\"c\",\"etiqueta\":3}]", out var peticion));

        // The tab and the angle brackets in the first label end up as single spaces, the
        // 90-character label is cut to 80, and a numeric label becomes null.
        Assert.Equal([new("fecha", "Fecha b cita"), new("b", larga[..80]), new VariableAsistente("c", null)], peticion!.Variables);
    }

    /// <summary>
    /// 1e400 overflows a double, so that reply counts as unusable; for proponer, a document that is
    /// not an object is unusable as well.
    /// </summary>
    [Theory]
    [InlineData("No sé hacerlo.", false)]
    [InlineData("[1e400]", false)]
    [InlineData("No sé hacerlo.", true)]
    [InlineData("{\"asunto\":\"A\",\"documento\":[1]}", true)]
    [InlineData("{\"documento\":{\"n\":1e400}}", true)]
    public void Interpretar_DaNullSiNoHayRespuestaQueValga(string respuesta, bool proponer)
        => Assert.Null(proponer ? AsistenteCorreo.InterpretarProponer(respuesta) : AsistenteCorreo.InterpretarMejorar(respuesta));

    /// <summary>
    /// A subject that is only spaces is left out of ToJson entirely.
    /// </summary>
    [Fact]
    public void ToJson_OmiteElAsuntoEnBlanco()
        => Assert.Equal("{\"documento\":{\"bloques\":[]}}",
            AsistenteCorreo.InterpretarProponer("{\"asunto\":\"  \",\"documento\":{\"bloques\":[]}}")!.ToJson());
}
