/*
 * Defines a notification client that is started and stopped explicitly and raises events for
 * moderation updates, granted ballots with an int payload, and scientific processing progress.
 */
namespace ZENVEVAN.Infrastructure.Services;

public interface IUserNotificationHubClient
{
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);

    event EventHandler? ModerationUpdated;
    event EventHandler<int>? BallotGranted;
    event EventHandler<ZENVEVAN.Core.DTO.Scientific.ScientificProcessingProgress>? ScientificProcessingUpdated;
}
