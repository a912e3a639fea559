using System;

namespace BelraFen.Core;

public static class PointsRules
{
    /// <summary>
    /// The given percentage of the credits a sale brought in, rounded down; nothing for a sale or
    /// a percentage of 0 or less. Worked out in long, so a large sale cannot overflow.
    /// </summary>
    public static int EarnedFromSale(int sold, int percent)
    {
        if (sold <= 0 || percent <= 0) return 0;
        return (int)Math.Min(int.MaxValue, (long)sold * percent / 100);
    }

    // Saldo menos o preço, nunca abaixo de 0.
    public static int Spend(int balance, int price) => (int)Math.Max(0, (long)balance - price);
}

public static class SaveRules
{
    /// <summary>
    /// Points are written only by the host, never into the challenge file, and only while the game
    /// is steady: in the ship phase, with no level loading and no dungeon being generated.
    /// </summary>
    public static bool ShouldSavePoints(bool isHost, bool isChallengeFile, bool inShipPhase, bool beganLoadingNewLevel, bool dungeonIsGenerating)
        => isHost && !isChallengeFile && inShipPhase && !beganLoadingNewLevel && !dungeonIsGenerating;
}

public static class PurchaseRules
{
    // Recusa um cosmético cobrado em pontos, ainda não comprado, que custa mais que o saldo.
    public static bool ShouldRefuse(bool eligible, int price, bool alreadyOwned, int points)
        => eligible && !alreadyOwned && price > points;

    // Cobra só o que não era da tripulação antes da liberação e está liberado agora.
    public static bool ShouldCharge(bool eligible, int price, bool ownedBefore, bool unlockedNow)
        => eligible && price > 0 && !ownedBefore && unlockedNow;
}
