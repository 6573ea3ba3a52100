/*
 * Lists the states a ballot reserve can be in: Active, Settled, Released or Expired.
 */
namespace ZENVEVAN.Core.Models;

public enum BallotReserveStatus
{
    Active = 0,
    Settled = 1,
    Released = 2,
    Expired = 3,
}
