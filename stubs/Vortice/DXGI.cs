// Vortice.DXGI yerine geçen yer tutucu (bkz. SharpGen.cs). Fabrika tek bir ekran kartı ve onun
// masaüstüne bağlı tek bir çıkışını gösterir; o kart için Direct3D 11 aygıtı oluşturulamaz.
using SharpGen.Runtime;

namespace Vortice.DXGI;

public static class DXGI
{
    public static Result CreateDXGIFactory1<T>(out T? factory) where T : IDXGIFactory1
    {
        factory = (T)new IDXGIFactory1();
        return Result.Ok;
    }
}

public static class ResultCode
{
    public static readonly Result NotFound = unchecked((int)0x887A0002);
    public static readonly Result WaitTimeout = unchecked((int)0x887A0027);
}

public class IDXGIFactory1 : ComObject
{
    internal IDXGIFactory1() { }

    public Result EnumAdapters1(uint index, out IDXGIAdapter1 adapter)
    {
        adapter = index == 0 ? new IDXGIAdapter1() : null!;
        return index == 0 ? Result.Ok : ResultCode.NotFound;
    }
}

public class IDXGIAdapter : ComObject
{
    internal IDXGIAdapter() { }

    public Result EnumOutputs(uint index, out IDXGIOutput output)
    {
        output = index == 0 ? new IDXGIOutput() : null!;
        return index == 0 ? Result.Ok : ResultCode.NotFound;
    }
}

public class IDXGIAdapter1 : IDXGIAdapter
{
    internal IDXGIAdapter1() { }
}

public class IDXGIOutput : ComObject
{
    internal IDXGIOutput() { }

    public OutputDescription Description => new()
    {
        DesktopCoordinates = new RawRect(0, 0, 1024, 768),
        AttachedToDesktop = true,
        Rotation = ModeRotation.Identity,
    };
}

public class IDXGIOutput1 : IDXGIOutput
{
    internal IDXGIOutput1() { }

    public IDXGIOutputDuplication DuplicateOutput(ComObject device) => throw new SharpGenException(unchecked((int)0x887A0004)); // DXGI_ERROR_UNSUPPORTED
}

public class IDXGIOutputDuplication : ComObject
{
    internal IDXGIOutputDuplication() { }

    /// <summary>
    /// Ignores the timeout and always returns the access-lost code at once, unlike DXGI, which
    /// waits for a frame.
    /// </summary>
    public Result AcquireNextFrame(uint timeoutInMilliseconds, out OutduplFrameInfo frameInfo, out IDXGIResource desktopResource)
    {
        frameInfo = default;
        desktopResource = null!;
        return unchecked((int)0x887A0026); // DXGI_ERROR_ACCESS_LOST
    }

    public Result ReleaseFrame() => Result.Ok;
}

public class IDXGIResource : ComObject
{
    internal IDXGIResource() { }
}

public struct OutputDescription
{
    public RawRect DesktopCoordinates;
    public bool AttachedToDesktop;
    public ModeRotation Rotation;
}

public enum ModeRotation { Unspecified = 0, Identity = 1 }

public struct OutduplFrameInfo
{
    public long LastPresentTime;
}

public enum Format { B8G8R8A8_UNorm = 87 }

public struct SampleDescription(uint count, uint quality)
{
    public uint Count = count, Quality = quality;
}
