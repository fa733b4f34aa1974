/*
 * Draws a player frame into a staging texture created on first use, then copies it to that
 * texture's CPU-readable copy for later snapshots.
 */
using System;
using System.Runtime.Versioning;
using Avalonia.Platform;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Device = Vortice.Direct3D11.ID3D11Device5;
using DeviceContext = Vortice.Direct3D11.ID3D11DeviceContext4;

namespace Avalonia.Media.MediaFoundation;

[SupportedOSPlatform("windows")]
internal class BitmapTextureWrapper(PixelSize size, D3DDevice device) : IDisposable
{
    /// <summary>
    /// Returns destination texture
    /// </summary>
    public D3DTexture? D3DTexture { get; private set; }

    public void Dispose()
    {
        D3DTexture?.Dispose();
        D3DTexture = null;
    }

    public void Render(MFPlayer player, PixelSize frameSize)
    {
        // Created once with the constructor's size; later frames reuse it whatever frameSize is.
        D3DTexture ??= device.CreateStagingTexture((uint)size.Width, (uint)size.Height);

        var surface = D3DTexture?.Surface;

        if (surface is not null)
            player.Render(surface, frameSize);

        D3DTexture?.CopyToStaging();
    }
}
