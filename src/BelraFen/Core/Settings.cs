namespace BelraFen.Core;

// Seção e nome de uma opção no arquivo de config.
public readonly record struct ConfigKey(string Section, string Key);

public static class ConfigKeys
{
    public static readonly ConfigKey Language = new("General", "Language");
    public static readonly ConfigKey SalePercent = new("Points", "SalePercent");
}

public static class LanguageChoice
{
    // Auto segue o sistema (português só para sistema em português); as outras opções forçam o idioma.
    public static Language Resolve(LanguageSetting setting, bool systemIsPortuguese)
    {
        return setting switch
        {
            LanguageSetting.English => Language.English,
            LanguageSetting.Portugues => Language.Portuguese,
            _ => systemIsPortuguese ? Language.Portuguese : Language.English,
        };
    }
}
