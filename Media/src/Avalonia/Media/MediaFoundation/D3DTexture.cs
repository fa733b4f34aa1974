using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;
using DXGIResource = Vortice.DXGI.IDXGIResource1;
using Device = Vortice.Direct3D11.ID3D11Device5;
using DeviceContext = Vortice.Direct3D11.ID3D11DeviceContext4;
using Texture = Vortice.Direct3D11.ID3D11Texture2D;
using Surface = Vortice.DXGI.IDXGISurface;

namespace Avalonia.Media.MediaFoundation;

/// <summary>
/// Owns one D3D11 texture, either shareable through a keyed mutex and shared handle, or paired with
/// a staging copy for CPU snapshots. _lock serializes Dispose, copies and snapshots.
/// </summary>
[SupportedOSPlatform("windows")]
internal class D3DTexture : IDisposable
{
    private readonly Device _device;
    private readonly DeviceContext _context;
    
    // Common texture from which we create objects sharable between devices
    private Texture? _texture;
    
    // Indicates whether texture with a shared handle can be created
    private readonly bool _supportsInterop;

    // DXGI surface of common texture
    private Surface? _surface;
    
    // DXGI surface of staging texture
    private Surface? _stagingSurface;

    // Staging texture used to provide snapshots with CPU access
    private Texture? _stagingTexture;
    private readonly IDXGIKeyedMutex? _mutex;
    private IntPtr _interopHandle;
    private readonly Lock _lock = new();

    /// <summary>
    /// Surfaces are queried lazily and cached; after Dispose they stay null because the textures
    /// are null.
    /// </summary>
    public Surface? Surface => _surface ??= _texture?.QueryInterface<IDXGISurface>();

    public Surface? StagingSurface => _stagingSurface ??= _stagingTexture?.QueryInterface<IDXGISurface>();

    public D3DTexture(Device device, DeviceContext context, uint width, uint height, Texture texture, 
        bool supportsInterop, Action<D3DTexture>? staticInitializationAction = null)
    {
        _device = device;
        _context = context;
        Width = width;
        Height = height;
        _texture = texture;
        _supportsInterop = supportsInterop;
        
        // Only interop textures get a keyed mutex and shared handle; otherwise InteropHandle
        // reports zero.
        if (supportsInterop)
        {
            _mutex = _texture.QueryInterface<IDXGIKeyedMutex>();
            
            using (var resource = _texture.QueryInterface<DXGIResource>())
            {
                _interopHandle = resource.SharedHandle;
            }
        }

        // Runs last, after the mutex and shared handle are set up.
        if (staticInitializationAction is not null)
        {
            staticInitializationAction(this);
        }
    }
    
    public D3DTexture(Device device, DeviceContext context, uint width, uint height, Texture texture, Texture stagingTexture)
        : this(device, context, width, height, texture, false)
    {
        // Assigned after the chained constructor, which runs with interop off.
        _stagingTexture = stagingTexture;
    }
    
    public void Dispose()
    {
        using var lockRef = _lock.EnterScope();

        _mutex?.Dispose();
        _stagingTexture?.Dispose();
        _stagingTexture = null;
        _stagingSurface?.Dispose();
        _stagingSurface = null;
        _surface?.Dispose();
        _surface = null;
        _texture?.Dispose();
        _texture = null;
    }
    
    /// <summary>
    /// Provides frame snapshot
    /// </summary>
    /// <returns>Bitmap of current frame</returns>
    public Bitmap? GetSnapshot()
    {
        using var lockRef = _lock.EnterScope();
        
        // Null when there is no staging texture, which holds for every interop texture.
        if (StagingSurface is null)
            return null;
        
        // Create a WriteableBitmap and get data from staging surface
        var result = new WriteableBitmap(new PixelSize((int)Width, (int)Height), new Vector(96, 96), PixelFormat.Bgra8888);

        var map = StagingSurface.Map(MapFlags.Read);
        
        using (var fb = result.Lock())
        {
            // Copies row by row, since the mapped row pitch may be padded beyond the bitmap's
            // RowBytes; 1920x1080 copies 7680 bytes for each of 1080 rows.
            Copy(map, fb);    
        }
        
        StagingSurface.Unmap();

        return result;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void Copy(DataRectangle source, ILockedFramebuffer dst)
    {
        var size = Math.Min((int)source.Pitch, dst.RowBytes);
        for (int y = 0; y < dst.Size.Height; y++)
            Buffer.MemoryCopy((byte*)source.DataPointer + (long)y * source.Pitch, (byte*)dst.Address + (long)y * dst.RowBytes, dst.RowBytes, size);
    }

    public uint Width { get; }
    
    public uint Height { get; }

    /// <summary>
    /// Global D3D11 handle that can be used to open shared texture
    /// </summary>
    public IntPtr InteropHandle => _supportsInterop ? _interopHandle : default(IntPtr);

    /// <summary>
    /// Direct handle to D3D11 object
    /// </summary>
    public IntPtr NativeHandle => _texture?.NativePointer ?? default(IntPtr);

    /// <summary>
    /// Synchronization object used to share texture between devices / textures
    /// </summary>
    public IDXGIKeyedMutex? Mutex => _mutex;

    public PlatformGraphicsExternalImageProperties Properties => new()
    {
        Width = (int)Width,
        Height = (int)Height,
        Format = PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,
        TopLeftOrigin = true
    };
    
                    
    /// <summary>
    /// Does nothing without a staging texture. A fresh fence is signaled with 1 and waited on for 1
    /// after the copy, so work queued later on this context follows the copy.
    /// </summary>
    public void CopyToStaging()
    {
        using var texLock = _lock.EnterScope();
        
        if (_stagingTexture == null)
            return;

        _context.CopyResource(_stagingTexture, _texture!);

        using var fence = _device.CreateFence(0, FenceFlags.None);
        
        _context.Signal(fence, 1);
        _context.Wait(fence, 1);
    }
    
    internal void GetSnapshot(IExternalObjectsRenderInterfaceContextFeature? context, out IBitmapImpl? snapshot)
    {
        snapshot = null;

        using var lockRef = _lock.EnterScope();
        
        // With a null context the snapshot stays null.
        if (context is not null)
        {
            // Key 1 is released here so the imported image can take the texture; the snapshot then
            // passes keys 1 and 0.
            Mutex?.ReleaseSync(1);
            
            using var importedImage = context.ImportImage(new PlatformHandle(InteropHandle, "D3D11TextureGlobalSharedHandle"), Properties);

            snapshot = importedImage.SnapshotWithKeyedMutex(1, 0);
        }
    }
}
