/*
 * Holds the substituted text and the issue messages collected alongside.
 */
using System.Collections.Generic;

namespace Zenvaren.PlantillasCorreo;

public sealed record ResultadoSustitucion(
  string Texto,
  IReadOnlyList<string> Incidencias);
