/*
 * Labels a scientific source's state, from found to content processed, or retracted or failed
 * verification.
 */
namespace ZENVEVAN.Core.DTO.Scientific;

public enum ScientificSourceStatus
{
    Found,
    MetadataVerified,
    AbstractAvailable,
    FullTextAvailable,
    ContentProcessed,
    Retracted,
    VerificationFailed
}
