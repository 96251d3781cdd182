using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Xero.Example;

/// <summary>The host transport: every client goes through one handler, which the clients do not dispose.</summary>
public sealed class HandlerTransport(HttpMessageHandler handler) : IPanelTransport
{
    /// <inheritdoc />
    public HttpClient CreateClient() => new(handler, disposeHandler: false);
}
