namespace Alrolio.Hook;

/// <summary>Enforcement verdict from a Alrolio rule (pre-tool).</summary>
public sealed record Verdict(VerdictAction Action, string Message, string Rule)
{
    /// <summary>
    /// The empty message and rule stand for "no rule fired".
    /// </summary>
    public static readonly Verdict Allow = new(VerdictAction.Allow, "", "");
}
