namespace SirketAnaliz.Host.Uygulama;

/// <summary>Hata mesajının tonu.</summary>
public enum HataTonu { Bilgi, Uyari, Hata }
