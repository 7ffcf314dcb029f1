using System;
using System.Collections.Generic;
using SI.Core;
using SI.Input;
using UnityEngine.InputSystem;

namespace FmFc;

// While the chat box is focused, block every enabled input action that has
// a keyboard binding, through InputManager.BlockInputAction, and force the
// manager's keyboard focus flag true. Pointer-type actions (mouse, touch,
// tracked devices) are left alone. Everything is restored in Off().
static class TypingBlock
{
    static InputRequestKey _key;
    static bool _focusWas;
    static bool _focusSet;

    // One-shot warning so a failure is visible in the log but doesn't spam
    // every tick.
    static bool _logged;

    public static bool Active { get; private set; }

    static InputManager Im => ManualSingleton<InputManager>.Instance;

    static void Warn(string m)
    {
        // _logged is never reset, so only the first failure of the whole session reaches the log.
        if (_logged) return;
        _logged = true;
        Plugin.L.LogWarning("FmFc typing block: " + m);
    }

    /// <summary>
    /// Engage at typing start. Remembers the current keyboard focus flag,
    /// forces it true for the duration of typing, then blocks actions.
    /// </summary>
    public static void On()
    {
        // A second On() while active only rescans, so _focusWas keeps the flag from before the
        // first engage.
        if (Active) { Refresh(); return; }
        // Active is set before anything can throw, so Off() still runs its restore after a failed
        // engage.
        Active = true;
        Blocked.Clear(); Ids.Clear();
        try
        {
            var im = Im;
            if (im != null)
            {
                _focusWas = im.m_keyboardFocus;
                im.m_keyboardFocus = true;
                _focusSet = true;
            }
        }
        catch (Exception e) { Warn(e.Message); }
        Refresh();
    }

    /// <summary>
    /// Periodic re-assert/re-scan while typing: re-forces the focus flag if
    /// it was dropped, and blocks any newly enabled action that has a
    /// keyboard binding and is not a pointer action.
    /// </summary>
    public static void Refresh()
    {
        if (!Active) return;
        try
        {
            var im = Im;
            if (im == null) return;
            // The key is created on the first rescan that finds an InputManager; until then
            // Blocked stays empty, so Off() has nothing to unblock.
            if (_key == null) _key = new InputRequestKey(Requester, "fmfc-typing");
            // The flag is re-forced only when On() saved the original value.
            if (_focusSet && !im.m_keyboardFocus) im.m_keyboardFocus = true;
            var enabled = new Il2CppSystem.Collections.Generic.List<InputAction>();
            InputSystem.ListEnabledActions(enabled);
            for (int i = 0; i < enabled.Count; i++)
            {
                var a = enabled[i];
                var id = a.id.ToString();
                // Ids stops repeated rescans from blocking the same action twice. Pointer names
                // are checked before the binding walk.
                if (!Ids.Contains(id) && !PointerActions.Contains(a.name) && HasKeyboard(a))
                {
                    im.BlockInputAction(_key, a);
                    Ids.Add(id);
                    Blocked.Add(a);
                }
            }
        }
        catch (Exception e) { Warn(e.Message); }
    }

    /// <summary>
    /// Restore state. UNblocks our own entries (`Blocked`), removes the
    /// requester's remaining block requests and restores the focus flag.
    /// Local bookkeeping is cleared unconditionally.
    /// </summary>
    public static void Off()
    {
        if (!Active) return;
        // Cleared first, so a second Off() does nothing even if this restore throws.
        Active = false;
        try
        {
            var im = Im;
            if (im != null)
            {
                foreach (var a in Blocked)
                {
                    try { im.UnblockInputAction(_key, a); }
                    catch { /* stale ref — per-action cleanup is best-effort */ }
                }
                // Runs after the per-action loop, so requests whose unblock threw are still
                // released.
                im.RemoveAllInputBlockRequestsFromRequester(Requester);
                // Restore focus only if we were the ones who set it.
                if (_focusSet) { im.m_keyboardFocus = _focusWas; _focusSet = false; }
            }
        }
        catch (Exception e) { Warn("off: " + e.Message); }
        Blocked.Clear();
        Ids.Clear();
    }

    /// <summary>True if any binding targets <Keyboard>. Reads are wrapped
    /// because some actions carry composite/malformed bindings.</summary>
    static bool HasKeyboard(InputAction a)
    {
        try
        {
            var bindings = a.bindings;
            for (int i = 0; i < bindings.Count; i++)
            {
                // A null path becomes "" and never matches.
                var p = bindings[i].effectivePath ?? "";
                if (p.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        catch { /* actions that can't be introspected are skipped */ }
        return false;
    }

    // Requester identity for BlockInputAction/UnblockInputAction.
    static readonly Il2CppSystem.Object Requester = new();

    // Actions this requester has blocked, for paired unblocks on Off().
    static readonly List<InputAction> Blocked = new();
    /// <summary>
    /// Action ids as strings, added together with Blocked entries.
    /// </summary>
    static readonly HashSet<string> Ids = new();

    /// <summary>
    /// Matched by action name, ignoring case. An action named here is never blocked, even if it has
    /// a keyboard binding.
    /// </summary>
    static readonly HashSet<string> PointerActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "Point",              // mouse position
        "Click",
        "RightClick", "MiddleClick",
        "ScrollWheel",
        "VirtualMouse",
        "VirtualMouseClick", "ToggleVirtualMouse",
        "TrackedDevicePosition", "TrackedDeviceOrientation",
        "TouchInput",
        "Swipe",
    };
}
