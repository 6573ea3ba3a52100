/*
 * Default model id plus a list of model definitions, which starts empty.
 */
using System.Collections.Generic;

namespace ZENVEVAN.Core.Models;

public class AiModelsOptions
{
    public string DefaultModelId { get; set; } = "gpt-5.4-mini";
    public List<AiModelDefinition> Models { get; set; } = new();
}
