/*
 * Fixed limits for generation. The transport timeout is the 600-second queue maximum plus 20
 * minutes, which is thirty minutes in all.
 */
namespace ZENVEVAN.Core.Services;
public static class GenerationTimingBudget
{
 public static TimeSpan EstimateTimeout=>TimeSpan.FromSeconds(20);
 public static TimeSpan TransportTimeout=>TimeSpan.FromSeconds(MaximumQueueSeconds)+TimeSpan.FromMinutes(20);
 public const int MaximumQueueSeconds=600;public const int MaximumWorkMinutes=18;public const int MinimumLeaseMinutes=30;public const int MinimumReserveMinutes=20;
}
