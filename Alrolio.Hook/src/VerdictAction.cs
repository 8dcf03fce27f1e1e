/*
 * Declares three verdict values, Allow, Ask and Deny, in that order.
 */
namespace Alrolio.Hook;

public enum VerdictAction
{
    Allow,
    Ask,
    Deny,
}
