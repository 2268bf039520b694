// Vortice 3.8.3'ün dayandığı SharpGen.Runtime yerine geçen yer tutucu. Vortice net8 ve Windows ister;
// bu kitaplık yalnızca DxgiYakalayici'nin çağırdığı türleri ve üyeleri taşır. DXGI'sız bir makinedeki
// gibi aygıt oluşturulamaz (D3D11.D3D11CreateDevice başarısız döner), yakalama GDI'ya düşer.
namespace SharpGen.Runtime;

/// <summary>HRESULT sonucu.</summary>
public readonly struct Result(int code)
{
    public static readonly Result Ok = new(0);

    public int Code { get; } = code;
    public bool Success => Code >= 0;
    public bool Failure => Code < 0;

    /// <summary>Başarısız sonuçta <see cref="SharpGenException"/> fırlatır.</summary>
    public void CheckError()
    {
        if (Failure) throw new SharpGenException(this);
    }

    public static implicit operator Result(int code) => new(code);
}

public sealed class SharpGenException(Result sonuc) : Exception($"HRESULT 0x{sonuc.Code:X8}")
{
    public Result ResultCode { get; } = sonuc;
}

/// <summary>COM nesnesi sarmalayıcısı. Yer tutucuda hiçbir arabirim sorgulanamaz.</summary>
public abstract class ComObject : IDisposable
{
    public T QueryInterface<T>() where T : ComObject =>
        throw new SharpGenException(unchecked((int)0x80004002)); // E_NOINTERFACE

    public void Dispose() { }
}
