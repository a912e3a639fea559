using System.Collections.Generic;

namespace BelraFen.Core;

// Uma roupa de piada: nome no jogo, PNG embutido na DLL, grátis ou com preço em pontos.
public sealed record JokeSuit(string Name, string ResourceName, bool Free, int PricePoints);

public static class JokeSuitCatalog
{
    // Each texture is a blank placeholder PNG in Assets/, embedded under its ResourceName.
    public static readonly IReadOnlyList<JokeSuit> Suits = new[]
    {
        new JokeSuit("Pajama suit", "BelraFen.Assets.PajamaSuit.png", true, 0),
        new JokeSuit("Clown suit", "BelraFen.Assets.ClownSuit.png", false, 100),
        new JokeSuit("Banana suit", "BelraFen.Assets.BananaSuit.png", false, 250),
    };
}
