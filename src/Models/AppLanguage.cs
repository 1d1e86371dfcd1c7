namespace GallaVan.Models;

/// <summary>A launcher UI language: culture code ("pt-BR"), native name and flag emoji.</summary>
public sealed record AppLanguage(string Code, string Name, string Flag);
