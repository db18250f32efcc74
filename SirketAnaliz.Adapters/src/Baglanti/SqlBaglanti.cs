/*
 * Builds SQL Server connection strings from SqlBaglantiBilgi, opens connections that the global
 * IptalKaynak token can close, and runs a connectivity test. KurIptalli and TestEt both build
 * their connection strings through DizeKur.
 */
using Microsoft.Data.SqlClient;
using SirketAnaliz.Core.Ortak;

namespace SirketAnaliz.Adapters.Baglanti;

/// <summary>SQL Server bağlantı kurucu — salt-okunur niyetli bağlantı dizesi üretir, genel iptal
/// sinyaline bağlı bağlantı açar ve bağlantıyı test eder. MARS kapalı; şifreleme ve sertifika
/// güveni <see cref="SqlBaglantiBilgi"/> ayarlarından gelir.</summary>
public static class SqlBaglanti
{
    public static SqlConnection KurIptalli(SqlBaglantiBilgi b, string? veritabaniEzme = null)
    {
        var conn = new SqlConnection(DizeKur(b, veritabaniEzme));
        // Genel iptal sinyalinde bağlantı kapatılır; kayıt bağlantıyla birlikte bırakılır.
        var kayıt = IptalKaynak.Token.Register(() => { try { conn.Close(); } catch { } });
        // Disposing the connection also disposes the token registration, so the token does not
        // keep closures for connections that are already gone.
        conn.Disposed += (_, _) => kayıt.Dispose();
        return conn;
    }

    /// <summary>
    /// A non-null veritabaniEzme replaces b.Veritabani as the initial catalog; for example,
    /// discovery passes "master" to list databases.
    /// </summary>
    public static string DizeKur(SqlBaglantiBilgi b, string? veritabaniEzme = null) =>
        new SqlConnectionStringBuilder
        {
            DataSource = b.Sunucu,
            InitialCatalog = veritabaniEzme ?? b.Veritabani,
            UserID = b.Kullanici,
            Password = b.Sifre,
            ApplicationIntent = ApplicationIntent.ReadOnly,
            ApplicationName = "SirketAnaliz",
            Encrypt = b.Sifrele, TrustServerCertificate = b.SertifikayaGuven,
            ConnectTimeout = 8,
            CommandTimeout = 60,
            Pooling = true,
            MultipleActiveResultSets = false
        }.ConnectionString;

    public static async Task<BaglantiTestSonuc> TestEt(
        SqlBaglantiBilgi b, CancellationToken iptal = default)
    {
        try
        {
            // Built directly rather than through KurIptalli, so only the iptal parameter can
            // cancel this test, not the global token.
            await using var conn = new SqlConnection(DizeKur(b));
            await conn.OpenAsync(iptal).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT @@VERSION, DB_NAME();";
            await using var r = await cmd.ExecuteReaderAsync(iptal).ConfigureAwait(false);
            var sürüm = "";
            var db = "";
            if (await r.ReadAsync(iptal).ConfigureAwait(false))
            {
                // Only the first line of the multi-line @@VERSION text is kept.
                sürüm = r.GetString(0).Split('\n')[0].Trim();
                db = r.GetString(1);
            }
            // If no row comes back, success is still reported, with empty version and database
            // name.
            return new BaglantiTestSonuc(true, "Bağlantı başarılı. Veritabanı: " + db, sürüm);
        }
        catch (SqlException ex)
        {
            return new BaglantiTestSonuc(false, "SQL Server bağlantı hatası: " + ex.Message, null);
        }
        catch (Exception ex)
        {
            // This also catches cancellation, so a cancelled test returns a failure result instead
            // of throwing.
            return new BaglantiTestSonuc(false, "Bağlantı kurulamadı: " + ex.Message, null);
        }
    }
}
