/*
 * An exception that carries a message and an optional code string.
 */
using System;

internal sealed class StationException : Exception {
    public readonly string Code;
    public StationException(string message, string code = null) : base(message) {
        // Code is null when the caller passes no code.
        Code = code;
    }
}
