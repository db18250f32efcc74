namespace SirketAnaliz.Tests;

/// <summary>
/// Süreç ortam değişkenlerini (SIRKETANALIZ_APPDATA, SIRKETANALIZ_API, AKTARICI_URL) değiştiren
/// testler bu koleksiyonda sırayla çalışır.
/// </summary>
[CollectionDefinition("Ortam", DisableParallelization = true)]
public sealed class OrtamKoleksiyonu { }
