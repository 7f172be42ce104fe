/*
 * Bilingual text; Get returns Russian only for exactly "ru", otherwise English.
 */
namespace VelvaLin.Shell.Models;

public sealed record LocalizedText(string En, string Ru)
{
    public string Get(string lang) => lang == "ru" ? Ru : En;
}
