namespace LorraVia.Platform;

/// <summary>Pages the app sends people to, kept together so a moved page is one edit.</summary>
public static class Links
{
    /// <summary>"Why is this safe?": what LorraVia hears, sees and keeps.</summary>
    public static readonly Uri Trust = new("https://dorletec.com/lorravia/trust");
}
