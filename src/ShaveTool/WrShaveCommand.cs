/*
 * Registers the wrShave command, which runs the fur-shaving session on the given document and
 * reports success whatever the session's outcome.
 */
using Rhino;
using Rhino.Commands;

namespace WoollyRhino.ShaveTool;

public sealed class WrShaveCommand : Command
{
    public WrShaveCommand()
    {
        Instance = this;
    }

    public static WrShaveCommand Instance { get; private set; }

    public override string EnglishName => "wrShave";

    protected override Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
        ShaveFurTool.Run(doc);
        return Result.Success;
    }
}
