namespace Renrelia.Hostpanel.Plugins.Xero.Sync;

/// <summary>A document whose tax set has no tax map line, which recovers once an operator adds one.</summary>
public sealed class TaxNotMappedException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="TaxNotMappedException"/> class.</summary>
    /// <param name="taxes">The tax set that was read, for the diagnostic.</param>
    public TaxNotMappedException(string taxes)
        : base(taxes)
    {
    }
}
