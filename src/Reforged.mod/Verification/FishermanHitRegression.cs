/*
 * Diagnostic audits of the fisherman hit-reaction prefix, each reporting PASS or FAIL text through
 * an out string and a bool. AuditPatchTarget uses reflection to confirm three things: ExecuteHit
 * is declared on HitableMob as a concrete override of a Hitable method, the prefix returns bool,
 * and Harmony's patch info lists that prefix on the method. AuditLiveHit runs that static audit
 * first. It then tests real objects: it calls the prefix directly on a fisherman and on a control
 * mob, and invokes ExecuteHit on the fisherman. Every thrown check becomes a FAIL message instead
 * of an exception.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged;

/// <summary>
/// Diagnostic checks that the fisherman hit-reaction prefix is installed and leaves the fisherman inert.
/// </summary>
internal static class FishermanHitRegression
{
    internal static bool AuditPatchTarget(out string details)
    {
        try
        {
            MethodInfo target = AccessTools.DeclaredMethod(typeof(HitableMob), "ExecuteHit", Type.EmptyTypes);
            MethodInfo prefix = AccessTools.DeclaredMethod(typeof(FishermanHitReactionPatch), "Prefix");
            // GetBaseDefinition pointing at Hitable proves this is an override of the base
            // virtual, not a new method that only hides it.
            if (target == null || target.DeclaringType != typeof(HitableMob) || !target.IsVirtual || target.IsAbstract ||
                target.GetBaseDefinition().DeclaringType != typeof(Hitable))
            {
                throw new InvalidOperationException("ExecuteHit is not the concrete HitableMob override");
            }
            if (prefix == null || prefix.ReturnType != typeof(bool))
            {
                throw new InvalidOperationException("Fisherman prefix is not installed on the override");
            }
            Patches patches = Harmony.GetPatchInfo(target);
            // GetPatchInfo yields null for an unpatched method. Comparing with != true makes that
            // null count as failure.
            if (patches?.Prefixes.Any(p => p.PatchMethod == prefix) != true)
            {
                throw new InvalidOperationException("Fisherman prefix is not installed on the override");
            }
            details = "PASS: fisherman bool prefix installed on concrete HitableMob.ExecuteHit override";
            return true;
        }
        catch (Exception failure)
        {
            details = "FAIL: " + failure.Message;
            return false;
        }
    }

    internal static bool AuditLiveHit(HitableMob fisherman, HitableMob ordinary, out string details)
    {
        if (!AuditPatchTarget(out details)) return false;
        try
        {
            // The fisherman must have a null mobServer, so the test covers the missing-AI case.
            // The control must not be a fisherman.
            if (!LocalClient.serverOwner || fisherman == null || ordinary == null ||
                !FishermanTrader.IsFisherman(fisherman.GetComponent<Mob>()) ||
                FishermanTrader.IsFisherman(ordinary.GetComponent<Mob>()) || fisherman.mobServer != null)
            {
                throw new InvalidOperationException("Requires host fisherman with absent/destroyed AI and a non-fisherman control");
            }
            MethodInfo prefix = AccessTools.DeclaredMethod(typeof(FishermanHitReactionPatch), "Prefix");
            // Expected results: false for the fisherman, which in Harmony skips the original, and
            // true for the ordinary mob.
            if ((bool)prefix.Invoke(null, new object[] { fisherman }) ||
                !(bool)prefix.Invoke(null, new object[] { ordinary }))
            {
                throw new InvalidOperationException("Fisherman skip/non-fisherman pass-through mismatch");
            }
            // The hit is run through reflection on the fisherman. It passes only if hp is
            // unchanged and mobServer is still null afterwards.
            int before = fisherman.hp;
            MethodInfo execute = AccessTools.DeclaredMethod(typeof(HitableMob), "ExecuteHit", Type.EmptyTypes);
            execute.Invoke(fisherman, Array.Empty<object>());
            if (fisherman.hp != before || fisherman.mobServer != null)
            {
                throw new InvalidOperationException("Suppressed hit reaction changed fisherman state");
            }
            details = "PASS: actual fisherman ExecuteHit is inert with missing AI; ordinary mob prefix passes through";
            return true;
        }
        catch (Exception failure)
        {
            // MethodInfo.Invoke wraps exceptions thrown inside the called method in
            // TargetInvocationException. Reporting the inner message shows the real cause.
            details = "FAIL: " + (failure is TargetInvocationException && failure.InnerException != null
                ? failure.InnerException.Message : failure.Message);
            return false;
        }
    }
}
