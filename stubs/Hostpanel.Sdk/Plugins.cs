// Stand-in for the host panel's plugin SDK (Hostpanel.Sdk.Plugins), which no registry serves:
// only the contract types and members the plug-in uses.
namespace Hostpanel.Sdk.Plugins;

/// <summary>The host, as a plug-in call carries it; the host APIs it offers are interfaces on it.</summary>
public interface IPluginHost;
