/*
 * Extension method that disposes an object and swallows any exception thrown by Dispose.
 */
using System;

namespace Skipper.Core.Helper;

public static class DisposableHelper
{
    public static bool TryDispose(this IDisposable disposable)
    {
        if (disposable != null)
        {
            try
            {
                disposable.Dispose();
                return true;
            }
            catch
            {
                //intentional
            }
        }

        // Reached on null input or when Dispose threw.
        return false;
    }
}
