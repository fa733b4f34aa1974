/*
 * Eight handler commands with fixed values, from Start (0) to Wake (7).
 */
namespace Avalonia.Media;

internal enum HandlerCommand
{
    Start = 0,
    Dispose = 1,
    Clear = 2,
    Pause = 3,
    Resume = 4,
    Update = 5,
    Step = 6,
    Wake = 7
}
