using System.Text.Json;

namespace Zenvaren.PlantillasCorreo.Tests;

public class AsistenteTests
{
    private const string Variables = "[{\"clave\":\"nombre\",\"etiqueta\":\"Nombre\"}]";

    [Fact]
    public void MejorarConIA_DeLaPeticionALaRespuesta()
    {
        var error = AsistenteCorreo.ValidarMejorar("[ {\"tipo\": \"texto\", \"texto\": \"hola\"} ]", "tono", "formal",
            Variables, out var peticion);
        Assert.Null(error);

        var mensajes = AsistenteCorreo.MensajesMejorar(peticion!);

        Assert.Equal(["system", "user"], mensajes.Select(m => m.Rol));
        Assert.Contains("Reescribe el texto con un tono formal.", mensajes[0].Contenido);
        Assert.Equal("{\"texto\":[{\"tipo\":\"texto\",\"texto\":\"hola\"}],"
            + "\"variables\":[{\"clave\":\"nombre\",\"etiqueta\":\"Nombre\"}]}", mensajes[1].Contenido);
        Assert.Equal("[{\"tipo\":\"texto\",\"texto\":\"Buenos días\"}]", AsistenteCorreo.InterpretarMejorar(
            "<think>¿uso [corchetes]?</think>Aquí está: [ {\"tipo\": \"texto\", \"texto\": \"Buenos días\"} ] Listo."));
    }

    [Fact]
    public void ProponerUnCorreo_DeLaPeticionALaPropuesta()
    {
        var error = AsistenteCorreo.ValidarProponer("  Aviso de \"cita\"\ncon fecha  ", "aviso", "cercano", Variables,
            out var peticion);
        Assert.Null(error);
        Assert.Equal("Aviso de \"cita\"\ncon fecha", peticion!.Descripcion);

        var mensajes = AsistenteCorreo.MensajesProponer(peticion);

        Assert.Contains("en tono cercano", mensajes[0].Contenido);
        Assert.StartsWith("{\"descripcion\":\"Aviso de \\\"cita\\\"\\ncon fecha\",\"variables\":[", mensajes[1].Contenido);
        using var _ = JsonDocument.Parse(mensajes[1].Contenido);
        var propuesta = AsistenteCorreo.InterpretarProponer(
            "{\"asunto\": \" Su cita \", \"documento\": {\"version\": 1, \"bloques\": []}}");
        Assert.Equal("{\"documento\":{\"version\":1,\"bloques\":[]},\"asunto\":\"Su cita\"}", propuesta!.ToJson());
    }
}
