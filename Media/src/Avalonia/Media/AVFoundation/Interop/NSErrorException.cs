/*
 * Exception that carries an error domain and an integer code beside its message, both set through
 * init-only properties.
 */
using System;

namespace Avalonia.Media.AVFoundation.Interop;

internal class NSErrorException : Exception
{
    public NSErrorException(string message)
        : base(message)
    {
    }

    public string Domain { get; init; } = null!;

    public int Code { get; init; }
}
