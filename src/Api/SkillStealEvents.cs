/*
 * Lets other mods observe Skill Steal's kills and steals. Each internal Raise method copies the
 * current delegate, then calls the listeners one by one from its invocation list, each inside its
 * own try/catch. Failures go to the optional onError callback, naming the listener's type and
 * method. Each method returns how many listeners failed, or 0 at once when there are none.
 */
using System;
using System.Collections.Generic;
using SkillSteal.Core;

namespace SkillSteal.Api;

// The public surface of Skill Steal. Listeners are plain C# delegates; they run
// synchronously in the order they were registered. A listener that throws is
// reported and does not stop the others.
public static class SkillStealEvents
{
    // Fires for every confirmed PvP kill.
    public static event Action<PvpKill>? KillConfirmed;

    // Fires once per confirmed steal with the skills the victim lost; the flag tells
    // whether the killer was granted them.
    public static event Action<PvpKill, IReadOnlyList<StolenSkill>, bool>? SkillsStolen;

    internal static int RaiseKillConfirmed(PvpKill kill, Action<string>? onError)
    {
        // Delegates are immutable, so the local copy keeps this raise fixed even if listeners
        // subscribe or unsubscribe while it runs.
        var listeners = KillConfirmed;
        if (listeners == null) return 0;

        int failures = 0;
        // Calling each entry separately, rather than the combined delegate, is what lets one
        // throwing listener leave the rest running.
        foreach (Action<PvpKill> listener in listeners.GetInvocationList())
        {
            try
            {
                listener(kill);
            }
            catch (Exception ex)
            {
                failures++;
                // The full exception text, stack trace included, goes to onError; with no callback
                // the failure is only counted.
                onError?.Invoke($"A KillConfirmed listener ({Describe(listener)}) failed: {ex}");
            }
        }
        return failures;
    }

    internal static int RaiseSkillsStolen(PvpKill kill, IReadOnlyList<StolenSkill> skills, bool killerGranted, Action<string>? onError)
    {
        var listeners = SkillsStolen;
        if (listeners == null) return 0;

        int failures = 0;
        foreach (Action<PvpKill, IReadOnlyList<StolenSkill>, bool> listener in listeners.GetInvocationList())
        {
            try
            {
                listener(kill, skills, killerGranted);
            }
            catch (Exception ex)
            {
                failures++;
                onError?.Invoke($"A SkillsStolen listener ({Describe(listener)}) failed: {ex}");
            }
        }
        return failures;
    }

    /// <summary>
    /// 0 when nobody subscribed; the status command prints this.
    /// </summary>
    internal static int KillConfirmedListenerCount => KillConfirmed?.GetInvocationList().Length ?? 0;

    private static string Describe(Delegate listener)
    {
        var method = listener?.Method;
        if (method == null) return "unknown";
        var type = method.DeclaringType;
        // Produces "Namespace.Type.Method", or the method name alone when there is no declaring
        // type.
        return (type != null ? type.FullName + "." : string.Empty) + method.Name;
    }
}
