/*
 * Composition-side renderer for VLC video. Messages switch it between running, paused, cleared and
 * disposed states and hand over the frame consumer. Update polls that consumer for new frames and
 * reschedules itself. Render draws the consumer's bitmap from the display-size region into a
 * rectangle of the source size at the origin, or zeroes its pixels when cleared. A Start message
 * needs an earlier Update message carrying a consumer. Render and DisposeImpl share a lock;
 * OnMessage and Update do not take it.
 */
using System;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.Composition;

namespace Avalonia.Media.Vlc;

/// <summary>
/// Handles rendering from composition handler
/// </summary>
internal class VlcCompositionMediaRenderer : MediaRenderer
{
    private bool _running;
    private bool _isDisposed;
    private DrawSurface<WriteableBitmap, PixelSize>.FrameConsumer? _frameConsumer;
    private Rect? _displaySize;
    private bool _clear;
    private readonly object _sync = new();
        
    public VlcCompositionMediaRenderer() 
    {
    }

    public VlcCompositionMediaRenderer(Action a, Action b) : base(a, b)
    {
    }

    public override void OnMessage(object message)
    {
        if (message is not VlcDrawPayload payload)
            return;

        // Every payload, even one matched by no case below, cancels a pending clear unless Clear
        // or Dispose sets it again.
        _clear = false;
            
        switch (payload.HandlerCommand)
        {
            case HandlerCommand.Start:
                if (_frameConsumer == null)
                    throw new InvalidOperationException("Frame consumer is null");
                _running = true;
                _clear = false;
                DoRegisterNextUpdate();
                break;

            case HandlerCommand.Update:
                // An Update without a consumer changes nothing; a new consumer replaces and
                // disposes the old one and revives a disposed renderer.
                if (payload.Consumer is { } consumer)
                {
                    _frameConsumer?.Dispose();
                    _displaySize = payload.DisplaySize;
                    _frameConsumer = consumer;
                    _isDisposed = false;
                }

                break;

            case HandlerCommand.Clear:
                _running = false;
                _clear = true;
                DoInvalidate();
                break;

            case HandlerCommand.Pause:
                _running = false;
                DoRegisterNextUpdate();
                break;

            case HandlerCommand.Resume:
                _running = true;
                DoRegisterNextUpdate();
                break;

            case HandlerCommand.Dispose:
                _running = false;
                _clear = true;
                DoInvalidate();
                DisposeImpl();
                break;
        }
    }

    public override void Update(TimeSpan time)
    {
        if (_isDisposed || _frameConsumer is null)
            return;

        // Polling continues while running, or after a frame arrives while paused, so the last
        // frame after Pause still gets drawn; once paused with no new frame, polling stops.
        var hasFrame = _frameConsumer.ReadFrame();
            
        if (hasFrame)
            DoInvalidate();

        if (hasFrame || _running)
            DoRegisterNextUpdate();
    }

    public override unsafe void Render(
        ImmediateDrawingContext context, 
        Rect sourceRect, 
        TimeSpan time)
    {
        lock (_sync)
        {
            // Schedules the next update on every Render, even when nothing is drawn.
            DoRegisterNextUpdate();

            if (_isDisposed || 
                _frameConsumer is null || 
                _displaySize is not {} displaySize)
                return;
            
            var renderTarget = _frameConsumer.Frame;

            if (renderTarget is null)
                return;
            
            if (_clear)
            {
                using var frameBuffer = renderTarget.Lock();
                
                // Fill with transparency
                var pixels = new Span<byte>(frameBuffer.Address.ToPointer(), frameBuffer.RowBytes * frameBuffer.Size.Height);
                // Zeroing RowBytes times height bytes also covers row padding; nothing is drawn on
                // this pass.
                pixels.Clear();
            }
            else
            {
                var size = sourceRect.Size;
                var destRect = new Rect(size);

                context.DrawBitmap(renderTarget, displaySize, destRect);
            }
        }
    }

    private void DisposeImpl()
    {
        lock (_sync)
        {
            // Repeated Dispose messages do nothing.
            if (_isDisposed)
                return;
                
            _isDisposed = true;
            _running = false;
            _clear = true;

            if (_frameConsumer != null)
            {
                _frameConsumer.Dispose();
                _frameConsumer = null;
            }
        }
    }
}
