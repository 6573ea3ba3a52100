/*
 * Try-style check that returns a bool and passes the message back through the out parameter.
 */
using ZENVEVAN.Core.DTO;

namespace ZENVEVAN.Core.Interfaces;

public interface IGenerationRequestValidator
{
    bool Validate(GenerationRequest request, out string errorMessage);
}
