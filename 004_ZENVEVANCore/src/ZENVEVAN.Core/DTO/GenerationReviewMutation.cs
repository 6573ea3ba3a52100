/*
 * Immutable record for one review change: version, ids, action name, and optional text fields that
 * default to null.
 */
using System.Text.Json.Serialization;

namespace ZENVEVAN.Core.DTO;

public sealed record GenerationReviewMutation(
    int ExpectedVersion,
    string RequestId,
    Guid IssueId,
    string Action,
    string? Replacement = null,
    string? FileName = null,
    string? MaterialText = null,
    string? InsertionHeading = null);
