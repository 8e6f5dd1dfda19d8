/*
 * Provides a 4-byte-per-pixel surface either as a managed array or over external memory given by
 * address and stride. A managed surface pins its array on the first Scan0 read and keeps it pinned
 * until Dispose or finalization. Clearing works in screen space: rectangles are clipped to
 * ScreenBounds, then mapped through OriginX/OriginY and Stride to byte offsets.
 */
using System;
using System.Runtime.InteropServices;

namespace MelleVel;

/// <summary>
/// Pixel surface, 4 bytes per pixel, either backed by a managed byte[] or
/// wrapping external pixel memory (DIB section).
/// </summary>
public sealed class TrailSurface : IDisposable
{
    private readonly byte[]? _pixels;
    /// <summary>
    /// Set only for wrapped surfaces: a row of zeros copied into external memory to clear it, since
    /// Array.Clear cannot reach that memory.
    /// </summary>
    private readonly byte[]? _zeroRow;
    private GCHandle _pin;
    private nint _scan0;

    public TrailSurface(int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        Width = width;
        Height = height;
        // Managed rows are packed, so Stride equals width * 4; checked makes oversized dimensions
        // throw rather than wrap.
        Stride = checked(width * 4);
        _pixels = new byte[checked(width * height * 4)];
    }

    private TrailSurface(nint scan0, int width, int height, int stride)
    {
        Width = width; Height = height; Stride = stride;
        _scan0 = scan0;
        _zeroRow = new byte[stride];
    }

    /// <summary>External pixel memory (DIB section) behind the same contract.</summary>
    public static TrailSurface Wrap(nint scan0, int width, int height, int stride)
    {
        if (scan0 == IntPtr.Zero) throw new ArgumentNullException(nameof(scan0));
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        // Stride must hold a full row and be a multiple of 4; for example width 10 needs a stride
        // of at least 40.
        if (stride < width * 4 || stride % 4 != 0) throw new ArgumentOutOfRangeException(nameof(stride));
        return new TrailSurface(scan0, width, height, stride);
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    /// <summary>True when pixel memory is external (DIB); Scan0 is authoritative, Pixels throws.</summary>
    public bool IsExternal => _pixels is null;
    public byte[] Pixels => _pixels ?? throw new InvalidOperationException("This TrailSurface wraps external memory; use Scan0.");

    public nint Scan0
    {
        get
        {
            // Zero means a managed surface is not yet pinned; a wrapped surface always starts with
            // a nonzero _scan0, so it never pins.
            if (_scan0 == IntPtr.Zero)
            {
                _pin = GCHandle.Alloc(_pixels, GCHandleType.Pinned);
                _scan0 = _pin.AddrOfPinnedObject();
            }
            return _scan0;
        }
    }

    /// <summary>Virtual-desktop origin of this surface; 0,0 for a single monitor.</summary>
    public int OriginX { get; set; }
    public int OriginY { get; set; }

    public PixelRect ScreenBounds => new PixelRect(OriginX, OriginY, Width, Height);

    /// <summary>Zero one screen-space rect (clipped to this surface).</summary>
    public void Clear(PixelRect screenRect)
    {
        PixelRect r = screenRect.Intersect(ScreenBounds);
        if (r.IsEmpty) return;
        int rowBytes = r.Width * 4;
        // Byte offset of the clipped rect's top-left: with origin (100,0), stride 400 and r at
        // (110,5), start = 5*400 + 10*4 = 2040.
        int start = (r.Y - OriginY) * Stride + (r.X - OriginX) * 4;
        if (_pixels is not null)
        {
            for (int y = r.Y; y < r.Bottom; y++)
            {
                Array.Clear(_pixels, start, rowBytes);
                start += Stride;
            }
            return;
        }
        for (int y = r.Y; y < r.Bottom; y++)
        {
            Marshal.Copy(_zeroRow!, 0, _scan0 + start, rowBytes);
            start += Stride;
        }
    }

    public void ClearAll() => Clear(ScreenBounds);

    public void Dispose()
    {
        // Unpinning resets _scan0 so a later Scan0 read pins the array again.
        if (_pin.IsAllocated) { _pin.Free(); _scan0 = IntPtr.Zero; }
        GC.SuppressFinalize(this);
    }

    ~TrailSurface() { if (_pin.IsAllocated) _pin.Free(); }
}
