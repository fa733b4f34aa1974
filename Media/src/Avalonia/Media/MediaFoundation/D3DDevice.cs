/*
 * Creates and holds a Direct3D 11 device and immediate context, shared through Current, and makes
 * the BGRA textures that video frames are drawn into. The first read of Current looks for a
 * hardware adapter and creates a feature level 11.0 device with video and BGRA support. If that
 * fails it falls back to WARP, then upgrades the device and context to the newer interfaces before
 * wrapping them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Avalonia.Platform;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Device = Vortice.Direct3D11.ID3D11Device5;
using DeviceContext = Vortice.Direct3D11.ID3D11DeviceContext4;
using Texture = Vortice.Direct3D11.ID3D11Texture2D;

namespace Avalonia.Media.MediaFoundation;

[SupportedOSPlatform("windows")]
internal class D3DDevice : IDisposable
{
    private static readonly IDXGIFactory2 _factory;

    /// <summary>
    /// Only level 11.0 is requested, so a device that cannot offer it fails creation.
    /// </summary>
    private static readonly FeatureLevel[] s_featureLevels =
    [
        FeatureLevel.Level_11_0
    ];
    
    static D3DDevice()
    {
        _factory = DXGI.CreateDXGIFactory1<IDXGIFactory2>();
    }
    
    private static D3DDevice? _current;

    private Device? _device;
    private DeviceContext? _context;
            
    public D3DDevice(Device device, DeviceContext context)
    {
        _device = device;
        _context = context;
    }

    /// <summary>
    /// Created on the first read and cached in a static field for every later caller.
    /// </summary>
    public static D3DDevice Current => _current ??= Create();

    public Device Device => _device!;
    
    public DeviceContext Context => _context!;

    
    public void Dispose()
    {
        _context?.Dispose();
        _device?.Dispose();

        _context = null;
        _device = null;
    }

    /// <summary>
    /// Prefers IDXGIFactory6 enumeration, skipping null and software adapters. If that interface is
    /// missing or finds only software adapters, it repeats the scan with EnumAdapters1, and it
    /// throws when both find none.
    /// </summary>
    private static IDXGIAdapter1 GetHardwareAdapter()
    {
        var factory6 = _factory.QueryInterfaceOrNull<IDXGIFactory6>();

        if (factory6 != null)
        {
            for (uint adapterIndex = 0; 
                 factory6.EnumAdapterByGpuPreference<IDXGIAdapter1>(adapterIndex, GpuPreference.Unspecified, out var adapter).Success;
                 adapterIndex++)
            {
                if (adapter == null)
                    continue;
                    
                if ((adapter.Description1.Flags & AdapterFlags.Software) != AdapterFlags.None)
                {
                    adapter.Dispose();
                    continue;
                }

                // The caller owns the returned adapter; the factory6 reference is released before
                // returning.
                factory6.Dispose();
                return adapter;
            }

            factory6.Dispose();
        }
        
        {
            for (uint adapterIndex = 0;
                 _factory.EnumAdapters1(adapterIndex, out var adapter).Success;
                 adapterIndex++)
            {
                if ((adapter.Description1.Flags & AdapterFlags.Software) != AdapterFlags.None)
                {
                    adapter.Dispose();
                    continue;
                }

                return adapter;
            }
        }
            
        throw new InvalidOperationException("Cannot detect D3D11 adapter");
    }

    private static D3DDevice Create()
    {
        var creationFlags = DeviceCreationFlags.VideoSupport |
                            DeviceCreationFlags.BgraSupport;
            
        using var adapter = GetHardwareAdapter();
        var result = D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, 
            creationFlags, s_featureLevels, out var device, out var featureLevel, out var context);

        // Retries with WARP and no adapter; if that also fails, the message carries the first
        // result and the second error becomes the inner exception.
        if (result.Failure)
        {
            try
            {
                D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Warp,
                    creationFlags, s_featureLevels, out device, out featureLevel, out context).CheckError();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Cannot create a D3D11 device ({result}), nor a WARP one.", ex);
            }
        }

        // QueryInterface takes new references, so releasing the base objects afterwards leaves the
        // upgraded ones valid.
        var device2 = device.QueryInterface<Device>();
        var context2 = context.QueryInterface<DeviceContext>();
        
        context.Dispose();
        device.Dispose();
        
        return new D3DDevice(device2, context2);
    }

    /// <summary>
    /// With interop: a default-usage render target with a shared keyed mutex. With neither interop
    /// nor CPU access: a plain default-usage render target. With CPU access alone: a staging
    /// texture the CPU can read, with no bind flags.
    /// </summary>
    private Texture CreateTexture2D(uint width, uint height, bool supportsInterop, bool cpuAccess)
    {
        var description = new Texture2DDescription
        {
            BindFlags = supportsInterop || !cpuAccess ? BindFlags.ShaderResource | BindFlags.RenderTarget : BindFlags.None,
            Format = Format.B8G8R8A8_UNorm,
            Width = width,
            Height = height,
            MipLevels = 1u,
            SampleDescription = new SampleDescription(1, 0),
            Usage = supportsInterop || !cpuAccess ? ResourceUsage.Default : ResourceUsage.Staging,
            CPUAccessFlags = supportsInterop || !cpuAccess ? CpuAccessFlags.None : CpuAccessFlags.Read,
            MiscFlags = supportsInterop ? ResourceOptionFlags.SharedKeyedMutex : ResourceOptionFlags.None,
            ArraySize = 1,
        };

        return _device!.CreateTexture2D(description);
    }

    /// <summary>
    /// Pairs a render target with a same-sized CPU-readable staging texture; no interop handle or
    /// mutex is made.
    /// </summary>
    internal D3DTexture CreateStagingTexture(uint width, uint height) =>
        new(Device, Context, width, height, CreateTexture2D(width, height, false, false), 
            CreateTexture2D(width, height, false, true));
    
    /// <summary>
    /// The D3DTexture constructor reads the shared handle and runs the optional action before
    /// returning.
    /// </summary>
    internal D3DTexture CreateInteropTexture(uint width, uint height, Action<D3DTexture>? staticInitializationAction = null) =>
        new(Device, Context, width, height, CreateTexture2D(width, height, true, false), true,
            staticInitializationAction);
}
