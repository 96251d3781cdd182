namespace Renrelia.Hostpanel.Plugins.Xero.Vendor;

/// <summary>Whether line amounts are quoted without or with tax.</summary>
public enum LineAmountMode
{
    /// <summary>Line amounts exclude tax.</summary>
    Exclusive,

    /// <summary>Line amounts include tax.</summary>
    Inclusive,
}
