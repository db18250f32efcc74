using Microsoft.Data.SqlClient;
using SirketAnaliz.Core.Kanonik;

namespace SirketAnaliz.Host.Uygulama.Dogrulama;

/// <summary>
/// Bir rapor grubunu, verilen yıl için doğrudan Melsania veritabanına karşı doğrular.
/// </summary>
public interface IRaporDogrulayici
{
    string RaporId { get; }
    string Ad { get; }
    /// <summary>
    /// The caller owns and opens the connection; the year picks which period is compared between
    /// the report data and the source facts.
    /// </summary>
    DogrulamaSonuc Çalıştır(SqlConnection c, int yıl, IKanonikVeri veri, MelsaniaGercek gerçek);
}
