using Hostpanel.Sdk.Plugins.Endpoints;

namespace Renrelia.Hostpanel.Plugins.Xero.Tests;

/// <summary>One short test a job of JOBS.md, through XeroPlugin as the host joins it.</summary>
public sealed class JobTests
{
    [Fact]
    public async Task Job13_Webhook_AnswersOkOnlyWithAValidSignature()
    {
        using var harness = new Harness();
        const string body = "{\"events\":[]}";
        string signature = Security.WebhookSignature.Compute("example-webhook-key", System.Text.Encoding.UTF8.GetBytes(body));

        PluginReply signed = await harness.CallAsync(PluginArea.Public, "POST", "/webhooks", headers: new Dictionary<string, string> { ["X-Xero-Signature"] = signature }, body: body);
        PluginReply forged = await harness.CallAsync(PluginArea.Public, "POST", "/webhooks", headers: new Dictionary<string, string> { ["x-xero-signature"] = signature }, body: body + " ");

        Assert.Equal(200, signed.Status);
        Assert.Equal(401, forged.Status);
    }
}
