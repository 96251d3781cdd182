using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Xero.OAuth;

/// <summary>How a consent callback ended. Every failure carries the text that explains it.</summary>
public abstract class ConnectOutcome
{
    private ConnectOutcome()
    {
    }

    /// <summary>The organisation is connected.</summary>
    /// <param name="organisation">The organisation's name, or its tenant id.</param>
    public sealed class Connected(string organisation) : ConnectOutcome
    {
        /// <summary>The organisation's name, or its tenant id.</summary>
        public string Organisation { get; } = organisation;
    }

    /// <summary>The state was unknown, spent or lapsed.</summary>
    public sealed class Expired : ConnectOutcome;

    /// <summary>
    /// The consent failed. A message with values is formatted in the invariant culture; one without
    /// is kept as it is, so braces in a vendor's text cannot break it.
    /// </summary>
    /// <param name="message">A composite format.</param>
    /// <param name="args">Its values.</param>
    public class Failed(string message, params object?[] args) : ConnectOutcome
    {
        /// <summary>What went wrong.</summary>
        public string Message { get; } = args.Length == 0 ? message : string.Format(CultureInfo.InvariantCulture, message, args);
    }

    /// <summary>The person declined the consent at Xero.</summary>
    public sealed class Denied(string message, params object?[] args) : Failed(message, args);

    /// <summary>No single organisation could be chosen from the grant.</summary>
    public sealed class TenantNotChosen(string message, params object?[] args) : Failed(message, args);

    /// <summary>Xero's token endpoint refused the code.</summary>
    public sealed class GrantRefused(string message, params object?[] args) : Failed(message, args);

    /// <summary>Xero could not be reached in time.</summary>
    public sealed class VendorUnavailable(string message, params object?[] args) : Failed(message, args);
}
