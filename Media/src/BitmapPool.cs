/*
 * Leases frame buffers that each pair a new writable bitmap with the one render surface the
 * constructor builds at the pool's frame size. Releasing any buffer disposes that shared surface
 * and clears it, then disposes the buffer's bitmap.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

internal class BitmapPool : ResourceLeaseBase<FrameBuffer, PixelSize>
{
	private readonly PixelSize size;

	private readonly SurfaceFactory factory;

	public PixelSize Size
	{
		get
		{
			return this.size;
		}
	}

	internal RenderSurface Surface { get; set; }

	public BitmapPool(PixelSize frameSize, SurfaceFactory surfaceFactory)
	{
		this.size = frameSize;
		this.factory = surfaceFactory;
		this.Surface = surfaceFactory.CreateSurface((uint)frameSize.Width, (uint)frameSize.Height);
	}

	protected override FrameBuffer CreateBuffer(PixelSize size)
	{
		// The bitmap takes the requested size, which can differ from the frame size the surface
		// was built with.
		return new FrameBuffer(this.Surface, new WriteableBitmap(size, new Avalonia.Vector(96.0, 96.0), PixelFormat.Bgra8888, null));
	}

	protected override void ReleaseBuffer(FrameBuffer target)
	{
		this.Surface?.Dispose();
		this.Surface = null;
		((Bitmap)target.Image)?.Dispose();
		target.Image = null;
	}
}
