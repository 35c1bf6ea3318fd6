/*
 * Immutable result of a guard evaluation: Allow returns one shared non-blocking instance, and
 * Block carries a reason supplied by the caller. A default(GuardDecision) is unblocked and has a
 * null Reason.
 */
using Localization;

namespace Core;

public readonly struct GuardDecision
{
    private static readonly GuardDecision AllowDecision = new(false, StringTable.cRi());

    private readonly bool _blocked;
    private readonly string _reason;

    private GuardDecision(bool blocked, string reason)
    {
        _blocked = blocked;
        _reason = reason;
    }

    public bool Blocked => _blocked;

    public string Reason => _reason;

    public static GuardDecision Allow => AllowDecision;

    public static GuardDecision Block(string reason)
    {
        return new GuardDecision(true, reason);
    }
}
