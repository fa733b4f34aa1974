/*
 * Immutable value record pairing a playback position with flags for frame written, playing, and
 * duration known.
 */
using System;

namespace Avalonia.Media.AVFoundation;

internal readonly record struct PumpResult(TimeSpan Position, bool WroteFrame, bool IsPlaying, bool HasDuration);
