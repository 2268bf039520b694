using System.Text;
using ObnoVan.Ortak.Guvenlik;
using Xunit;

namespace ObnoVan.Testler;

/// <summary>RFC 9380 ek J.1.2, P256_XMD:SHA-256_SSWU_NU_ takımının yayımlanmış sınama değerleri.</summary>
public class P256Testleri
{
    /// <summary>
    /// The separation tag is part of the hash input, so the published vectors only match with this
    /// exact string.
    /// </summary>
    private const string Dst = "QUUX-V01-CS02-with-P256_XMD:SHA-256_SSWU_NU_";

    [Theory]
    [InlineData("",
        "f871caad25ea3b59c16cf87c1894902f7e7b2c822c3d3f73596c5ace8ddd14d1",
        "87be880bd4eab0d4312d59df1358ad15adf018df2efcb6ecab29feca0902ac73")]
    [InlineData("abc",
        "fc3f5d734e8dce41ddac49f47dd2b8a57257522a865c124ed02b92b5237befa4",
        "fe41460c55a3038e2684a787b567357317d4c762472343fa261a0e60564356ea")]
    [InlineData("abcdef0123456789",
        "f164c6674a02207e414c257ce759d35eddc7f55be6d7f415e2cc177e5d8faa84",
        "3aa274881d30db70485368c0467e97da0e73c18c1d00f34775d012b6fcee7f97")]
    [InlineData("q128",
        "324532006312be4f162614076460315f7a54a6f85544da773dc659aca0311853",
        "8d85354eafe8a23db5e166c6563a09039caab46db107efb1425b2c69262c8283")]
    [InlineData("a512",
        "5c4bad52f81f39c8e8de1260e9a06d72b8b00a0829a8ea004a610b0691bea5d9",
        "c80a925196aad30161dac97b75d661069ca1e855e1068522bed2108c5b609d0a")]
    public void EncodeToCurveRfc9380DegerleriniVerir(string ileti, string x, string y)
    {
        // RFC'deki uzun iletiler "q128_" ardından 128 'q' ve "a512_" ardından 512 'a'dır.
        var mesaj = ileti switch
        {
            "q128" => "q128_" + new string('q', 128),
            "a512" => "a512_" + new string('a', 512),
            _ => ileti,
        };

        // The messages are plain ASCII, so these bytes are the same inputs the published vectors
        // use.
        var (px, py) = P256.EncodeToCurve(Encoding.ASCII.GetBytes(mesaj), Encoding.ASCII.GetBytes(Dst));

        Assert.Equal(x, Onaltilik(px));
        Assert.Equal(y, Onaltilik(py));
    }

    /// <summary>
    /// BitConverter yields "F8-71-..." in upper case, while the expected values are lowercase with
    /// no separators. For example, {0xF8, 0x71} becomes "F8-71", which becomes "f871".
    /// </summary>
    private static string Onaltilik(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
}
