/*
 * Key-value string storage through which license data and machine keys are saved, read, checked
 * and deleted.
 */
namespace SirketAnaliz.Licensing;

public interface IGizliDepo
{
    void Yaz(string ad, string değer);
    string Oku(string ad);
    bool Var(string ad);
    void Sil(string ad);
}
