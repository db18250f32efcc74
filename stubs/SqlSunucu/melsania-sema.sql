-- Stand-in for Microsoft SQL Server, used only for tests and tries on this machine.
-- Melsania-shaped schema for the SqlSunucu stand-in: the tables and columns that SirketAnaliz's
-- statements read, with SQL Server type names as SQLite declared types (the stand-in reports them
-- through INFORMATION_SCHEMA.COLUMNS and returns values with these types).
-- Dates: TEXT 'yyyy-MM-dd HH:mm:ss.fff' (or 'yyyy-MM-dd HH:mm:ss'); amounts: plain numbers.
-- Create an empty database with: sqlite3 MELSANIA2025.db < melsania-sema.sql
-- (or Sunucu.VeritabaniOlustur(folder, "MELSANIA2025"), or SqlSunucu --olustur=MELSANIA2025).

CREATE TABLE TBL_FATURA_MAIN (
    ID            int PRIMARY KEY,
    BELGETARIHI   datetime,
    DEPOID        int,
    CREATEUSERID  int,
    HAREKETTIPID  int,
    TOPLAMTUTAR   decimal(18,4),   -- gross, VAT included
    KDVTUTARI     decimal(18,4),
    CREATEDATE    datetime,
    CHANGEDATE    datetime
);

CREATE TABLE TBL_FATURA_DETAY (
    ID             int PRIMARY KEY,
    BELGEID        int,            -- TBL_FATURA_MAIN.ID
    STOKID         int,            -- TBL_STOK_MAIN.ID
    MIKTAR         decimal(18,4),
    BIRIMFIYATI    decimal(18,4),
    TOPLAMTUTAR    decimal(18,4),  -- gross, VAT included
    KDVTUTARI      decimal(18,4),
    INDIRIMTUTARI  decimal(18,4),
    BIRIMCARPAN    decimal(18,4)   -- unit multiplier (1 = base unit); read by MelsaniaBirimProbe
);
CREATE INDEX IX_FATURA_DETAY_BELGEID ON TBL_FATURA_DETAY (BELGEID);

CREATE TABLE TBL_DEPO_MAIN (
    ID        int PRIMARY KEY,
    DEPOADI   nvarchar(100),
    DEPOTIPI  nvarchar(1)          -- 'M' = store
);

CREATE TABLE TBL_USER_MAIN (
    ID           int PRIMARY KEY,
    USERCODE     nvarchar(50),
    DESCRIPTION  nvarchar(100)
);

CREATE TABLE TBL_STOK_GRUP (
    ID       int PRIMARY KEY,
    GRUPADI  nvarchar(100)
);

CREATE TABLE TBL_STOK_MAIN (
    ID         int PRIMARY KEY,
    STOKKODU   nvarchar(50),
    STOKADI    nvarchar(200),
    GRUPID     int,                -- TBL_STOK_GRUP.ID
    KARYUZDE   decimal(18,4),      -- target margin %
    TARTILI    nvarchar(1),        -- 'E' weighed, 'H' not
    BAKIYE     decimal(18,4)       -- stock on hand
);

CREATE TABLE TBL_STOK_HAREKET (
    ID            int PRIMARY KEY,
    STOKID        int,
    DEPOID        int,
    BELGETARIHI   datetime,
    HAREKETTIPID  int,             -- TBL_HAREKET_TIP.ID
    MIKTAR        decimal(18,4)
);

CREATE TABLE TBL_HAREKET_TIP (
    ID          int PRIMARY KEY,
    ACIKLAMA    nvarchar(100),
    GIRISCIKIS  nvarchar(1),       -- 'G' in, 'C' out
    IADE        nvarchar(1)
);

-- POS layer read by the host's --iptal-tani diagnosis (counts and column names only).
CREATE TABLE TBL_POS_FIS_MAIN (
    ID           int PRIMARY KEY,
    FISNO        nvarchar(50),
    TARIH        datetime,
    DEPOID       int,
    DURUM        int,
    TOPLAMTUTAR  decimal(18,4)
);

CREATE TABLE TBL_POS_FIS_DETAY (
    ID       int PRIMARY KEY,
    FISID    int,
    STOKID   int,
    MIKTAR   decimal(18,4),
    TUTAR    decimal(18,4),
    IPTAL    bit
);

CREATE TABLE TBL_POS_SATIR_IPTAL_ACIKLAMA (
    ID        int PRIMARY KEY,
    ACIKLAMA  nvarchar(200)
);
