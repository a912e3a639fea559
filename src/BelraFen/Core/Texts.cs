/*
 * Holds the language enums and a static table mapping each text key to a Portuguese and an English
 * template. Format picks the template by language and fills its numbered placeholders with the
 * caller's strings. It scans the template one character at a time, copying ordinary characters and
 * replacing each valid {n} in a single pass.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BelraFen.Core;

public enum Language { Portuguese, English }
public enum LanguageSetting { Auto = 0, English = 1, Portugues = 2 }
public enum PointsReason : byte { Sync, Sale, Purchase, Reset }

public static class Texts
{
    // Tabela de tradução centralizada: chave -> (português, inglês).
    private static readonly Dictionary<string, (string Pt, string En)> Table = new()
    {
        ["points_header"] = ("Pontos de cosmético: {0}", "Cosmetic points: {0}"),
        ["points_price"] = ("{0} pts", "{0} pts"),
        ["points_command"] = ("Você tem {0} pontos de cosmético.\nVenda sucata na Companhia para ganhar mais ({1}% do valor).",
            "You have {0} cosmetic points.\nSell scrap at the Company to earn more ({1}% of the value)."),
        ["not_enough"] = ("Pontos de cosmético insuficientes.\nCusta {0} pts e a tripulação tem {1}.",
            "Not enough cosmetic points.\nIt costs {0} pts and the crew has {1}."),
        ["sale_notice"] = ("+{0} pontos de cosmético (total {1})", "+{0} cosmetic points (total {1})"),
        ["sale_title"] = ("Pontos de cosmético", "Cosmetic points"),
    };

    public static IReadOnlyCollection<string> Keys => Table.Keys;

    // Format aceita marcadores posicionais não-ordenados ({0},{1},...) e chaves desconhecidas
    // retornam a própria chave (fail-visible em vez de explodir).
    public static string Format(Language lang, string key, params string[] args)
    {
        // A null key yields an empty string rather than null.
        if (key == null || !Table.TryGetValue(key, out var entry))
            return key ?? "";
        var raw = lang == Language.Portuguese ? entry.Pt : entry.En;
        args ??= Array.Empty<string>();
        var sb = new StringBuilder(raw.Length + 16);
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            if (c == '{')
            {
                int end = i + 1;
                int n = 0;
                // Accumulation stops once n reaches 10000, which keeps very long digit runs from
                // overflowing. For example, "{12}" leaves n at 12 and end on the closing brace.
                while (end < raw.Length && raw[end] >= '0' && raw[end] <= '9' && n < 10_000)
                {
                    n = n * 10 + (raw[end] - '0');
                    end++;
                }
                // A brace counts only when at least one digit is followed by '}'. Text like "{}",
                // "{x" or a trailing "{" falls through and is copied literally.
                if (end > i + 1 && end < raw.Length && raw[end] == '}')
                {
                    // A null argument becomes empty text.
                    if (n < args.Length) sb.Append(args[n] ?? "");
                    else sb.Append(raw, i, end - i + 1);
                    // Jumping to the closing brace lets the loop's increment resume just after it.
                    i = end;
                    continue;
                }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }
}
