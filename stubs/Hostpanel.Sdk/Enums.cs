// Stand-in for the host panel's plugin SDK (Hostpanel.Sdk.Plugins.Enums), which no registry
// serves: only the enums and members the plug-in uses.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>The kind of a billing document.</summary>
public enum BillingDocumentKind
{
    /// <summary>An invoice.</summary>
    Invoice,
    /// <summary>A credit note.</summary>
    CreditNote,
}

/// <summary>The status of a billing document.</summary>
public enum BillingDocumentStatus
{
    /// <summary>Issued and live.</summary>
    Issued,
    /// <summary>Paid in full.</summary>
    Paid,
    /// <summary>Voided.</summary>
    Voided,
}

/// <summary>A plug-in's health.</summary>
public enum PluginHealth
{
    /// <summary>Working.</summary>
    Healthy,
    /// <summary>Working in part.</summary>
    Degraded,
    /// <summary>Not working.</summary>
    Unhealthy,
}
