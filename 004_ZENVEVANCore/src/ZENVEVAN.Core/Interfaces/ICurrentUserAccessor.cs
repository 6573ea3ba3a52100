/*
 * Gives the current user id: TryGetUserId returns a nullable string, GetRequiredUserId a
 * non-nullable one.
 */
namespace ZENVEVAN.Core.Interfaces;

public interface ICurrentUserAccessor
{
    string? TryGetUserId();
    string GetRequiredUserId();
}
