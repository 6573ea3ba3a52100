/*
 * Immutable record pairing an input-token count with input and output per-MTok prices.
 */
namespace ZENVEVAN.Core.Models;

public sealed record AiContextTariff(
    int FromInputTokens,
    decimal InputPricePerMTok,
    decimal OutputPricePerMTok);
