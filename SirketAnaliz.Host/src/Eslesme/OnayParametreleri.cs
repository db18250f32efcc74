namespace SirketAnaliz.Host.Eslesme;

/// <summary>
/// m3 sonrası aktarıcıya onayla gönderilen değerler: handshake hash'i (hex) ve telefon anahtarı.
/// </summary>
public sealed record OnayParametreleri(string HHex, string PubTelefonB64Url);
