using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace SirketAnaliz.Host.Eslesme;

/// <summary>
/// Noise XX eşleşmesinin prologue'u. Telefon aynı alanlardan (QR'daki değerler) aynı baytları kurar;
/// bir alan farklıysa handshake çözülemez.
/// </summary>
public sealed record EslesmePrologue(long LicenseId, string LicenseMachineId, string ShopId,
    string ShopName, string InstallId, string KodKisa, long BlokZamani)
{
    private const string Etiket = "SirketAnaliz-eslesme-v1";

    /// <summary>Etiket ve alanlar bu sırayla; her biri 2 baytlık büyük-sonlu uzunluk ve UTF-8 metin
    /// (sayılar kültürden bağımsız ondalık yazılır).</summary>
    public byte[] Baytlar()
    {
        using var akis = new MemoryStream();
        Span<byte> uzunluk = stackalloc byte[2];
        foreach (var alan in new[] { Etiket, LicenseId.ToString(CultureInfo.InvariantCulture), LicenseMachineId,
                     ShopId, ShopName, InstallId, KodKisa, BlokZamani.ToString(CultureInfo.InvariantCulture) })
        {
            var b = Encoding.UTF8.GetBytes(alan);
            BinaryPrimitives.WriteUInt16BigEndian(uzunluk, checked((ushort)b.Length));
            akis.Write(uzunluk);
            akis.Write(b);
        }
        return akis.ToArray();
    }
}
