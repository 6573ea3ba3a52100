/*
 * Exception for settings storage failures, always built from a message plus the underlying
 * exception.
 */
namespace ZENVEVAN.Core.Models;

public sealed class SettingsStorageException(string message, Exception innerException)
    : Exception(message, innerException);
