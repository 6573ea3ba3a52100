/*
 * Immutable record pairing a ballot count with its rouble price and description.
 */
namespace ZENVEVAN.Core.Interfaces;

public record BallotPackage(int Ballots, decimal PriceRub, string Description);
