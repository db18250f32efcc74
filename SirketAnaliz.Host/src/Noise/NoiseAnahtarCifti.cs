namespace SirketAnaliz.Host.Noise;

/// <summary>
/// Bir anahtar çifti — özel anahtar baytları ve Base64Url-kodlu açık anahtar.
/// </summary>
public sealed record NoiseAnahtarCifti(byte[] Ozel, string AcikB64Url);
