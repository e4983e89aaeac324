/*
 * Plugin entry point, loaded at Rhino startup, that creates and enables the vertex-color fur
 * display conduit on load and keeps it in a field.
 */
using Rhino;
using Rhino.PlugIns;

namespace WoollyRhino;

/// <summary>
/// Fur grooming plugin loaded automatically on Rhino startup.
/// </summary>
public sealed class WoollyRhinoPlugIn : PlugIn
{
    private FurShadedConduit _furConduit;

    public WoollyRhinoPlugIn()
    {
        Instance = this;
    }

    public static WoollyRhinoPlugIn Instance { get; private set; }

    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        _furConduit = new FurShadedConduit { Enabled = true };
        return LoadReturnCode.Success;
    }
}
