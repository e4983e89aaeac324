using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;

namespace WoollyRhino.CombTool;

/// <summary>
/// Fur comb brush — CPU strand deformation with spatial grid + parallel dispatch.
/// </summary>
public sealed class WrCombCommand : Command
{
    /// <summary>
    /// The constructor records the most recently created instance so other code can reach the
    /// registered command through the static property.
    /// </summary>
    public WrCombCommand() => Instance = this;
    public static WrCombCommand? Instance { get; private set; }
    public override string EnglishName => "wrComb";

    /// <summary>Command entry point.</summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The tool runs its whole interactive session inside this call; the command reports
        // success whatever the session did.
        FurCombTool.Run(doc);
        return Result.Success;
    }
}
