/*
 * Connects the host panel's billing documents to Xero by building one set of services at
 * construction and routing host events and HTTP calls to them. The services share one HTTP client,
 * token store, sync record store and rate gate. Billing events go to the invoice sync service, and
 * a result that needs retrying is raised as an exception. HandleAsync dispatches admin and public
 * calls by area, method and route template to private handlers that return JSON, problem or
 * plain-text replies. Status comes from whether an access token can be obtained, and Dispose
 * releases the owned services.
 */
using Hostpanel.Sdk.Plugins.Accounting;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Xero.Endpoints;
using Renrelia.Hostpanel.Plugins.Xero.OAuth;
using Renrelia.Hostpanel.Plugins.Xero.Security;
using Renrelia.Hostpanel.Plugins.Xero.Settings;
using Renrelia.Hostpanel.Plugins.Xero.Sync;
using Renrelia.Hostpanel.Plugins.Xero.Vendor;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Xero
{
    /// <summary>
    /// The wired vendor plugin instance.
    /// </summary>
    public sealed class XeroPlugin : IAccountingSyncPlugin, IPluginEndpoints, IPluginStatus, IDisposable
    {
        /// <summary>
        /// Content type shared by the webhook acknowledgement and the OAuth callback pages.
        /// </summary>
        private const string PlainText = "text/plain; charset=utf-8";

        private readonly ConnectionService _connection;
        /// <summary>
        /// The token provider is shared by the accounting client and GetStatusAsync, so both see
        /// the same connection state.
        /// </summary>
        private readonly AccessTokenProvider _tokens;
        private readonly XeroRateGate _rateGate;
        private readonly InvoiceSyncService _sync;
        private readonly BackfillService _backfill;
        /// <summary>
        /// Secret checked against the signature header of every incoming webhook.
        /// </summary>
        private readonly string _webhookKey;
        private readonly ILogger _logger;

        /// <summary>Initialises the plugin from the static host context.</summary>
        public XeroPlugin(IConfiguration configuration, IPluginStore store, IPanelTransport transport, ILogger<XeroPlugin> logger)
            : this(SettingsReader.Read(configuration), XeroEndpoints.Production, transport, store, TimeProvider.System, logger)
        {
        }

        /// <summary>
        /// The public constructor delegates here with settings read from configuration, the
        /// production endpoints and the system clock; every dependency must be non-null.
        /// </summary>
        internal XeroPlugin(
            XeroSettings settings,
            XeroEndpoints endpoints,
            IPanelTransport transport,
            IPluginStore store,
            TimeProvider timeProvider,
            ILogger logger)
        {
            ArgumentNullException.ThrowIfNull(settings);
            ArgumentNullException.ThrowIfNull(endpoints);
            ArgumentNullException.ThrowIfNull(transport);
            ArgumentNullException.ThrowIfNull(store);
            ArgumentNullException.ThrowIfNull(timeProvider);
            ArgumentNullException.ThrowIfNull(logger);

            _rateGate = new XeroRateGate(timeProvider);
            // One HTTP wrapper serves both the identity client and the accounting client.
            var http = new XeroHttp(transport, timeProvider, XeroHttp.DefaultTimeout);
            var identity = new XeroIdentityClient(http, endpoints, settings.ClientId, settings.ClientSecret);
            // The same TokenStore goes to the token provider and the connection service, so tokens
            // saved by a completed connection are the ones the provider reads.
            var tokens = new TokenStore(store, new TokenProtector(settings.TokenKey));
            _tokens = new AccessTokenProvider(tokens, identity, timeProvider, logger);
            _connection = new ConnectionService(
                new OAuthStateStore(store, timeProvider), tokens, identity, endpoints,
                settings.ClientId, settings.RedirectUri, settings.TenantId, timeProvider, logger);

            // A single record store is shared by sync and backfill, so both read and write the
            // same per-document sync records.
            var records = new SyncRecordStore(store);
            _sync = new InvoiceSyncService(
                records, new XeroAccountingClient(http, endpoints, _tokens, _rateGate),
                settings.Accounts, settings.Taxes, timeProvider, logger);
            // Backfill drives the sync service rather than its own client.
            _backfill = new BackfillService(records, _sync, timeProvider, logger);
            _webhookKey = settings.WebhookKey;
            _logger = logger;
        }

        /// <inheritdoc />
        public async Task OnBillingDocumentEventAsync(BillingDocumentEvent billingEvent, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(billingEvent);
            SyncResult result = await _sync.HandleAsync(billingEvent, ct).ConfigureAwait(false);
            // Only a non-null result marked MustRetry throws; the exception carries the document
            // kind, id, record state and last error code. A null result or a finished one
            // completes normally.
            if (result is not null && result.MustRetry)
                throw new XeroSyncPendingException(result.Record.Kind, result.Record.DocumentId, result.Record.State, result.Record.LastError?.Code);
        }

        /// <inheritdoc />
        public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(call);
            // Routes are matched against the template text, such as "/invoices/{invoiceId}/sync",
            // and the id is read later from RouteValues. Any unknown area, method or route gets
            // 404 XERO_ROUTE_NOT_FOUND.
            return call.Area switch
            {
                PluginArea.Admin => (call.Method, call.Route) switch
                {
                    (PluginRouteMethod.Get, "/connection") => await ReadConnectionAsync(ct).ConfigureAwait(false),
                    (PluginRouteMethod.Post, "/connection/authorize") => await AuthorizeAsync(ct).ConfigureAwait(false),
                    (PluginRouteMethod.Post, "/connection/disconnect") => await DisconnectAsync(ct).ConfigureAwait(false),
                    (PluginRouteMethod.Get, "/invoices/{invoiceId}/sync") => await ReadSyncAsync(call, BillingDocumentKind.Invoice, ct).ConfigureAwait(false),
                    (PluginRouteMethod.Get, "/credit-notes/{creditNoteId}/sync") => await ReadSyncAsync(call, BillingDocumentKind.CreditNote, ct).ConfigureAwait(false),
                    (PluginRouteMethod.Get, "/backfill") => await ReadBackfillAsync(ct).ConfigureAwait(false),
                    (PluginRouteMethod.Post, "/backfill/run") => await RunBackfillAsync(call, ct).ConfigureAwait(false),
                    (PluginRouteMethod.Post, "/backfill/restart") => await RestartBackfillAsync(call, ct).ConfigureAwait(false),
                    _ => Problem(404, "XERO_ROUTE_NOT_FOUND"),
                },
                PluginArea.Public => (call.Method, call.Route) switch
                {
                    (PluginRouteMethod.Get, "/oauth/callback") => await CompleteOAuthAsync(call, ct).ConfigureAwait(false),
                    (PluginRouteMethod.Post, "/webhooks") => ReceiveWebhook(call),
                    _ => Problem(404, "XERO_ROUTE_NOT_FOUND"),
                },
                _ => Problem(404, "XERO_ROUTE_NOT_FOUND"),
            };
        }

        /// <inheritdoc />
        public async Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
        {
            try
            {
                // A null token means no connection and reports Unhealthy. Only XeroApiException is
                // turned into Degraded; any other exception propagates to the host.
                bool connected = await _tokens.GetAsync(ct).ConfigureAwait(false) is not null;
                return connected
                    ? new PluginStatusReport(PluginHealth.Healthy)
                    : new PluginStatusReport(PluginHealth.Unhealthy, "Xero is not connected. Connect it on the Xero page.");
            }
            catch (XeroApiException ex)
            {
                return new PluginStatusReport(PluginHealth.Degraded, $"Xero could not be reached ({ex.Fault}).");
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Services are released with dependents first: backfill uses sync, and sync's client
            // uses the token provider and the rate gate.
            _backfill.Dispose();
            _sync.Dispose();
            _tokens.Dispose();
            _rateGate.Dispose();
        }

        // ----------------------------------------------------------------- admin

        private async Task<PluginReply> ReadConnectionAsync(CancellationToken ct)
        {
            TokenSet tokens = await _connection.CurrentAsync(ct).ConfigureAwait(false);
            // Only the status string and tenant fields are exposed; the tokens themselves never
            // leave this method.
            object view = tokens is null
                ? new ConnectionView("notConnected", null, null)
                : new ConnectionView("connected", tokens.TenantName, tokens.TenantId);
            return PluginReply.Json(view);
        }

        private async Task<PluginReply> AuthorizeAsync(CancellationToken ct)
        {
            Uri authorize = await _connection.StartAsync(ct).ConfigureAwait(false);
            return PluginReply.Json(new AuthorizeView(authorize.AbsoluteUri));
        }

        private async Task<PluginReply> DisconnectAsync(CancellationToken ct)
        {
            await _connection.DisconnectAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("The Xero connection was removed by an administrator.");
            // The reply is a fixed notConnected view rather than a fresh read of the store.
            return PluginReply.Json(new ConnectionView("notConnected", null, null));
        }

        private async Task<PluginReply> ReadSyncAsync(PluginCall call, BillingDocumentKind kind, CancellationToken ct)
        {
            bool isInvoice = kind == BillingDocumentKind.Invoice;
            // The route value must be digits only and greater than zero. "12" gives 12, while "0",
            // "-3", "+5", " 7" and "1,000" are rejected because NumberStyles.None allows no sign,
            // spaces or separators.
            if (DocumentIdOf(call, isInvoice ? "invoiceId" : "creditNoteId") is not { } id)
                return Problem(400, isInvoice ? "XERO_INVOICE_ID_INVALID" : "XERO_CREDIT_NOTE_ID_INVALID");

            SyncRecord record = await _sync.GetAsync(kind, id, ct).ConfigureAwait(false);
            // A valid id with no sync record yet gives 404 rather than an empty view.
            return record is null
                ? Problem(404, isInvoice ? "XERO_INVOICE_NOT_FOUND" : "XERO_CREDIT_NOTE_NOT_FOUND")
                : PluginReply.Json(SyncView.From(record));
        }

        private async Task<PluginReply> ReadBackfillAsync(CancellationToken ct)
        {
            BackfillState state = await _backfill.GetAsync(ct).ConfigureAwait(false);
            return PluginReply.Json(BackfillView.From(state));
        }

        private async Task<PluginReply> RunBackfillAsync(PluginCall call, CancellationToken ct)
        {
            // Backfill needs the host to expose billing documents; a host without that API gets
            // 501.
            if (call.Host is not IPluginHostBillingDocumentsApi documents)
                return Problem(501, "XERO_BACKFILL_UNAVAILABLE");

            try
            {
                BackfillState state = await _backfill.RunPageAsync(documents, ct).ConfigureAwait(false);
                // A null state from RunPageAsync is reported as 409 busy.
                return state is null
                    ? Problem(409, "XERO_BACKFILL_BUSY")
                    : PluginReply.Json(BackfillView.From(state));
            }
            catch (PluginHostAccessException)
            {
                // The host refused access to its billing documents, so the reply is 403.
                return Problem(403, "XERO_BACKFILL_NOT_ALLOWED");
            }
        }

        private async Task<PluginReply> RestartBackfillAsync(PluginCall call, CancellationToken ct)
        {
            DateTimeOffset? since = null;
            // A missing or repeated "since" parameter leaves since as null.
            string raw = SingleQueryValue(call, "since");
            if (raw is not null)
            {
                // A value without an offset is taken as UTC, and one with an offset is converted,
                // so 10:00+02:00 becomes 08:00 UTC. Unparseable text gives 400 before any restart
                // is attempted.
                if (!DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed))
                    return Problem(400, "XERO_SINCE_INVALID");
                since = parsed;
            }

            BackfillState state = await _backfill.RestartAsync(since, ct).ConfigureAwait(false);
            // As with running a page, a null state maps to 409 busy.
            return state is null
                ? Problem(409, "XERO_BACKFILL_BUSY")
                : PluginReply.Json(BackfillView.From(state));
        }

        // ---------------------------------------------------------- public

        private async Task<PluginReply> CompleteOAuthAsync(PluginCall call, CancellationToken ct)
        {
            // Each parameter is null when absent or repeated; CompleteAsync decides the outcome
            // from all three.
            string code = SingleQueryValue(call, "code");
            string state = SingleQueryValue(call, "state");
            string error = SingleQueryValue(call, "error");
            ConnectOutcome outcome = await _connection.CompleteAsync(code, state, error, ct).ConfigureAwait(false);

            // Replies are plain text, not JSON. Any outcome not listed here falls through to the
            // generic 400 message.
            return outcome switch
            {
                ConnectOutcome.Connected => Plain(200, "Xero is connected. You can close this window."),
                ConnectOutcome.Denied => Plain(400, "Access was not granted in Xero. Nothing changed."),
                ConnectOutcome.TenantNotChosen => Plain(400, "Authorise exactly one Xero organisation, or set the tenant id setting, then connect again."),
                ConnectOutcome.GrantRefused => Plain(400, "Xero refused the authorization. Start the connection again."),
                ConnectOutcome.VendorUnavailable => Plain(502, "Xero could not be reached. Start the connection again."),
                _ => Plain(400, "This link is invalid or expired. Start the connection again from the panel."),
            };
        }

        private PluginReply ReceiveWebhook(PluginCall call)
        {
            // Xero's intent-to-receive check and every wrong signature get the
            // same 401. The signature covers exactly the bytes the host read.
            string signatureHeader = call.Headers.TryGetValue(WebhookSignature.HeaderName, out IReadOnlyList<string> values) && values.Count == 1 ? values[0] : null;
            if (!WebhookSignature.IsValid(_webhookKey, call.Body.Span, signatureHeader))
                return Problem(401, "XERO_SIGNATURE_INVALID");

            // The body is never parsed.
            return PluginReply.Raw(200, ReadOnlyMemory<byte>.Empty, PlainText);
        }

        // ----------------------------------------------------------------- helpers

        private static int? DocumentIdOf(PluginCall call, string name)
        {
            // All three conditions must hold: the value is present, it parses as plain digits and
            // it is positive.
            if (call.RouteValues.TryGetValue(name, out string raw)
                && int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int id)
                && id > 0)
                return id;
            return null;
        }

        /// <summary>
        /// Returns null for an absent parameter and also for a parameter given more than once, so
        /// callers cannot tell the two apart.
        /// </summary>
        private static string SingleQueryValue(PluginCall call, string name)
            => call.Query.TryGetValue(name, out IReadOnlyList<string> values) && values.Count == 1 ? values[0] : null;

        /// <summary>
        /// Problem replies carry only a status and a code, with no detail text.
        /// </summary>
        private static PluginReply Problem(int status, string code) => PluginReply.Problem(status, code, null);

        /// <summary>
        /// Text is encoded as UTF-8 to match the charset declared in PlainText.
        /// </summary>
        private static PluginReply Plain(int status, string text) => PluginReply.Raw(status, Encoding.UTF8.GetBytes(text), PlainText);
    }
}
