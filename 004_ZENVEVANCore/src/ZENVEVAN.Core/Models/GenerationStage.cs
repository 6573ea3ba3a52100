/*
 * Lists generation stages by numeric value, ending in Completed or Failed.
 */
namespace ZENVEVAN.Core.Models;

public enum GenerationStage
{
    PreparingPrompt = 0,
    EstimatingCost = 1,
    SendingToAi = 2,
    GeneratingDocument = 3,
    ExportingDocx = 4,
    Completed = 5,
    Failed = 6,
}
