/*
 * Opens a SQLite file named guvenlik.db in a given folder and makes sure its tables exist: one for
 * authorised phone devices with their public key, fingerprint and status, and one for short-lived
 * pairing sessions with an expiry. The constructor creates the folder, builds the connection
 * string once and runs the schema, and each later Ac call opens a fresh connection from that same
 * string.
 */
using Microsoft.Data.Sqlite;

namespace SirketAnaliz.Host.Noise;

/// <summary>Dükkan tarafındaki küçük SQLite — yetkili telefon defteri ve
/// geçici eşleşme oturumları. Dosya verilen klasörde: <c>guvenlik.db</c>.</summary>
public sealed class GuvenlikDb
{
    private readonly string _baglantiDizesi;

    public GuvenlikDb(string klasor)
    {
        // The folder must exist before SQLite can create the file; this does nothing when it
        // already exists.
        Directory.CreateDirectory(klasor);
        string yol = Path.Combine(klasor, "guvenlik.db");

        var cs = new SqliteConnectionStringBuilder
        {
            DataSource = yol,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            ForeignKeys = true,
        };
        _baglantiDizesi = cs.ConnectionString;

        // CREATE ... IF NOT EXISTS lets this run on every construction without error, but an
        // existing table whose columns differ is left unchanged.
        SemaKur();
    }

    /// <summary>
    /// The returned connection is already open and belongs to the caller, who must dispose it.
    /// </summary>
    public SqliteConnection Ac()
    {
        var c = new SqliteConnection(_baglantiDizesi);
        c.Open();
        return c;
    }

    private void SemaKur()
    {
        using SqliteConnection c = Ac();

        using SqliteCommand komut = c.CreateCommand();
        komut.CommandText = """
            CREATE TABLE IF NOT EXISTS yetkili_cihazlar (
                cihaz_id          INTEGER PRIMARY KEY,
                pub_telefon_b64   TEXT    NOT NULL,
                pub_telefon_fp    TEXT    NOT NULL,
                takma_ad          TEXT    NULL,
                platform          TEXT    NOT NULL,
                paired_at         INTEGER NOT NULL,
                son_aktivite      INTEGER NULL,
                durum             TEXT    NOT NULL DEFAULT 'aktif',
                iptal_zamani      INTEGER NULL,
                iptal_sebep       TEXT    NULL
            );

            CREATE INDEX IF NOT EXISTS ix_yetkili_pub_fp
                ON yetkili_cihazlar(pub_telefon_fp);
            CREATE INDEX IF NOT EXISTS ix_yetkili_durum
                ON yetkili_cihazlar(durum, son_aktivite);

            CREATE TABLE IF NOT EXISTS eslesme_geciciler (
                oturum_id         INTEGER PRIMARY KEY,
                durum             TEXT    NOT NULL,
                pub_telefon_b64   TEXT    NULL,
                noise_h_hex       TEXT    NULL,
                expires_at        INTEGER NOT NULL,
                olusturma         INTEGER NOT NULL
            );
            """;
        komut.ExecuteNonQuery();
    }
}
