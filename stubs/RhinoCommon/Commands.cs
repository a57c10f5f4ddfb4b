// A stand-in for Rhino's command base; the host finds commands by their EnglishName.
namespace Rhino.Commands;

public enum Result
{
    Success,
    Cancel,
    Nothing,
    Failure,
    UnknownCommand,
}

public enum RunMode
{
    Interactive,
    Scripted,
}

public abstract class Command
{
    public abstract string EnglishName { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
}
