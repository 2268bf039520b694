// Vortice.Direct3D11 yerine geçen yer tutucu (bkz. SharpGen.cs). Aygıt oluşturma, Direct3D 11
// sürücüsü olmayan bir makinedeki gibi DXGI_ERROR_UNSUPPORTED ile başarısız olur.
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace Vortice.Direct3D11;

public static class D3D11
{
    public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
        FeatureLevel[] featureLevels, out ID3D11Device device, out ID3D11DeviceContext immediateContext)
    {
        device = null!;
        immediateContext = null!;
        return unchecked((int)0x887A0004); // DXGI_ERROR_UNSUPPORTED
    }
}

[Flags]
public enum DeviceCreationFlags { None = 0 }

public class ID3D11Device : ComObject
{
    internal ID3D11Device() { }

    public ID3D11Texture2D CreateTexture2D(Texture2DDescription description) => throw new SharpGenException(unchecked((int)0x887A0005)); // DXGI_ERROR_DEVICE_REMOVED
}

public class ID3D11DeviceContext : ComObject
{
    internal ID3D11DeviceContext() { }

    /// <summary>
    /// Copies nothing, unlike Direct3D 11, which copies the source resource into the destination.
    /// </summary>
    public void CopyResource(ID3D11Resource dstResource, ID3D11Resource srcResource) { }

    public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags = MapFlags.None) =>
        throw new SharpGenException(unchecked((int)0x887A0005)); // DXGI_ERROR_DEVICE_REMOVED

    public void Unmap(ID3D11Resource resource, uint subresource) { }
}

public class ID3D11Resource : ComObject
{
    internal ID3D11Resource() { }
}

public class ID3D11Texture2D : ID3D11Resource
{
    internal ID3D11Texture2D() { }
}

public enum MapMode { Read = 1 }

[Flags]
public enum MapFlags { None = 0 }

public struct MappedSubresource
{
    public nint DataPointer;
    public uint RowPitch;
    public uint DepthPitch;
}

public struct Texture2DDescription
{
    public uint Width, Height, MipLevels, ArraySize;
    public Format Format;
    public SampleDescription SampleDescription;
    public ResourceUsage Usage;
    public BindFlags BindFlags;
    public CpuAccessFlags CPUAccessFlags;
    public ResourceOptionFlags MiscFlags;
}

public enum ResourceUsage { Staging = 3 }

[Flags]
public enum BindFlags { None = 0 }

[Flags]
public enum CpuAccessFlags { Read = 0x20000 }

[Flags]
public enum ResourceOptionFlags { None = 0 }
