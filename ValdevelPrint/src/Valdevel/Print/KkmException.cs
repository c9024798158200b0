/*
 * Declares an exception that carries a numeric code alongside its message.
 */
namespace Valdevel.Print;

public sealed class KkmException(int code, string message) : Exception(message) { public int Code { get; } = code; }
