using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TalmeVik.API
{
    /// <summary>
    /// One dialog, whoever draws it: a provider, or the game's popup as fallback.
    /// </summary>
    public abstract class Dialog
    {
        /// <summary>
        /// Size of the game's popup stack when presented; InterceptPop compares against it to tell
        /// whether a Pop belongs to this dialog.
        /// </summary>
        internal int Depth;
        internal string Owner;
        /// <summary>
        /// Frame the dialog was presented on; DropStale closes everything older than the current
        /// frame.
        /// </summary>
        internal int Frame;
        internal Action Fallback;

        public abstract DialogKind Kind { get; }

        public string Title { get; set; }
        public string Text { get; set; }
        public bool Centered { get; set; }
        public bool IsOpen { get; internal set; }

        /// <summary>The dialog stands for a popup the game itself pushed.</summary>
        public bool Vanilla { get; internal set; }

        public void Close() => Dialogs.Close(this);

        /// <summary>
        /// Runs an answer once. A game popup's own callback pops it, so only
        /// dialogs of ours are closed before the callback runs.
        /// </summary>
        internal void Answer(Action callback)
        {
            // A second answer after the first has closed the dialog does nothing, so a double
            // click cannot run the callback twice.
            if (!IsOpen) return;
            // Our dialog is closed before its callback runs, so a callback that opens another
            // dialog places it on top of a stack that no longer holds this one.
            if (!Vanilla) Dialogs.Close(this);

            try { callback?.Invoke(); }
            catch (Exception e) { Plugin.Fail("dialog callback", e); }

            // Finish closes a game-pushed dialog only if it is still on top after its callback,
            // since the callback normally pops it itself.
            Dialogs.Finish(this);
        }
    }

    public sealed class ConfirmDialog : Dialog
    {
        private readonly Action _yes;
        private readonly Action _no;

        public override DialogKind Kind => DialogKind.Confirm;

        public string YesText { get; set; }
        public string NoText { get; set; }

        public ConfirmDialog(Action yes, Action no)
        {
            _yes = yes;
            _no = no;
        }

        public void Yes() => Answer(_yes);
        public void No() => Answer(_no);
    }

    public sealed class MessageDialog : Dialog
    {
        private readonly Action _ok;

        public override DialogKind Kind => DialogKind.Message;

        public string OkText { get; set; }

        public MessageDialog(Action ok)
        {
            _ok = ok;
        }

        public void Ok() => Answer(_ok);
    }

    public sealed class InputDialog : Dialog
    {
        private readonly Action<string> _submit;
        private readonly Action _cancel;
        private readonly Func<string, bool> _validate;

        public override DialogKind Kind => DialogKind.Input;

        public string Value { get; set; }
        public string Placeholder { get; set; }
        public int CharLimit { get; set; }

        public InputDialog(Action<string> submit, Action cancel, Func<string, bool> validate)
        {
            _submit = submit;
            _cancel = cancel;
            _validate = validate;
        }

        public bool IsValid(string value) => _validate == null || _validate(value);

        /// <summary>An invalid value is ignored and the dialog stays open.</summary>
        public void Submit(string value)
        {
            // The IsOpen check runs first so a closed dialog never calls the validator.
            if (!IsOpen || !IsValid(value)) return;
            Answer(() => _submit?.Invoke(value));
        }

        public void Cancel() => Answer(_cancel);
    }

    public sealed class DialogButton
    {
        public string Text { get; set; }
        public bool Primary { get; set; }
        public Action Click { get; set; }

        public DialogButton(string text, Action click, bool primary = false)
        {
            Text = text;
            Click = click;
            Primary = primary;
        }
    }

    public sealed class ChoiceDialog : Dialog
    {
        private readonly DialogButton[] _buttons;

        public override DialogKind Kind => DialogKind.Choice;

        public IReadOnlyList<DialogButton> Buttons => _buttons;

        /// <summary>The button Cancel presses, the last one by default, or -1 for none.</summary>
        public int CancelIndex { get; set; }

        public ChoiceDialog(DialogButton[] buttons)
        {
            _buttons = buttons ?? new DialogButton[0];
            // Zero buttons gives -1, so Cancel on an empty dialog just closes it.
            CancelIndex = _buttons.Length - 1;
        }

        public void Choose(int index)
        {
            // An index outside the buttons is ignored, and the dialog stays open.
            if (index < 0 || index >= _buttons.Length) return;
            Answer(_buttons[index].Click);
        }

        public void Cancel()
        {
            // With a cancel button, Cancel answers as that button and runs its Click; with -1 it
            // closes without any callback.
            if (CancelIndex >= 0)
            {
                Choose(CancelIndex);
                return;
            }
            Close();
        }
    }

    /// <summary>
    /// Draws dialogs. Show returns false to decline, which hands the dialog to
    /// the game's popup.
    /// </summary>
    public abstract class DialogProvider
    {
        public abstract bool Show(Dialog dialog);

        public virtual void Hide(Dialog dialog) { }
    }

    [HarmonyPatch(typeof(UnifiedPopup), "Push")]
    internal static class PushPopupPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool Pre(PopupBase popup, bool __runOriginal)
        {
            // If an earlier prefix already skipped the original, this one neither intercepts nor
            // overrides that choice. Priority.Last lets other patches decide first.
            return !__runOriginal || !Dialogs.InterceptPush(popup);
        }
    }

    [HarmonyPatch(typeof(UnifiedPopup), "Pop")]
    internal static class PopPopupPatch
    {
        [HarmonyPrefix]
        private static bool Pre()
        {
            // Skipping the game's Pop only when our top dialog owns the current depth keeps the
            // game's own popups popping normally.
            return !Dialogs.InterceptPop();
        }
    }

    [HarmonyPatch(typeof(UnifiedPopup), "IsVisible")]
    internal static class PopupVisiblePatch
    {
        [HarmonyPostfix]
        private static void Post(ref bool __result)
        {
            // Only widens a false result, so the game also treats its popup as visible while one
            // of our dialogs is open.
            if (!__result) __result = Dialogs.IsOpen;
        }
    }

    [HarmonyPatch(typeof(UnifiedPopup), "WasVisibleThisFrame")]
    internal static class PopupWasVisiblePatch
    {
        [HarmonyPostfix]
        private static void Post(ref bool __result)
        {
            if (!__result) __result = Dialogs.ClosedThisFrame;
        }
    }

    [HarmonyPatch(typeof(TextInput), "RequestText")]
    internal static class RequestTextPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool Pre(TextReceiver sign, string topic, int charLimit, bool __runOriginal)
        {
            // Same rule as the popup push: a prefix that already skipped the original is
            // respected.
            return !__runOriginal || !Dialogs.InterceptText(sign, topic, charLimit);
        }
    }

    [HarmonyPatch(typeof(TextInput), "IsVisible")]
    internal static class TextVisiblePatch
    {
        [HarmonyPostfix]
        private static void Post(ref bool __result)
        {
            if (!__result) __result = Dialogs.InputOpen;
        }
    }

    /// <summary>
    /// Every dialog in the game: the yes-no, the warning box, the text prompt and
    /// the text request behind signs.
    ///
    /// A dialog is stood up first and offered to the registered DialogProvider.
    /// With no provider, or one that declines, the vanilla popup is presented
    /// through Fallback.
    /// </summary>
    public static partial class Dialogs
    {
        public static bool HasProvider => Providers.Current != null;

        /// <summary>
        /// Whether the game's popups are redirected to the provider at all. It is
        /// a live config entry rather than a startup decision.
        /// </summary>
        public static bool BridgeEnabled => Plugin.BridgeDialogs != null && Plugin.BridgeDialogs.Value;

        public static bool IsOpen => Opened.Count > 0;
        public static Dialog Top => Opened.Count > 0 ? Opened[Opened.Count - 1] : null;

        /// <summary>
        /// A text dialog is open. TextInput.IsVisible reports it as well.
        /// </summary>
        public static bool InputOpen => Opened.Exists(IsInput);

        private static bool IsInput(Dialog d) => d.Kind == DialogKind.Input;

        /// <summary>
        /// A dialog closed this frame, whoever closed it.
        /// UnifiedPopup.WasVisibleThisFrame reports it as well.
        /// </summary>
        public static bool ClosedThisFrame => _closedFrame == Time.frameCount;

        public static void Register(string owner, DialogProvider provider, int priority = 0)
        {
            // This owner's open dialogs are taken down first and presented
            // again once the seat is settled.
            var orphans = Release(owner);
            Providers.Set(owner, provider, priority);
            Replace(orphans);
        }

        public static bool Unregister(string owner)
        {
            var orphans = Release(owner);
            // Release runs before Remove for the same reason, and Replace runs after so the
            // orphans go to whoever holds the seat now, or to the game's popup if nobody does.
            bool had = Providers.Remove(owner);
            Replace(orphans);
            return had;
        }

        /// <summary>
        /// A yes-no confirmation. `no` is optional for a dialog with nothing to
        /// cancel.
        /// </summary>
        public static ConfirmDialog Confirm(string title, string text,
            Action yes, Action no = null,
            string yesText = null, string noText = null)
        {
            var d = new ConfirmDialog(yes, no)
            {
                Title = Localize(title),
                Text = Localize(text),
                YesText = yesText,
                NoText = noText,
                Fallback = () =>
                {
                    UnifiedPopup.Push(new YesNoPopup(title, text,
                        new PopupButtonCallback(() => { UnifiedPopup.Pop(); yes?.Invoke(); }),
                        new PopupButtonCallback(() => { UnifiedPopup.Pop(); no?.Invoke(); }),
                        true, true));
                }
            };
            Open(d);
            return d;
        }

        /// <summary>
        /// A dialog with one or more buttons, answered in order through Choose(i).
        ///
        /// The vanilla fallback shows a single button as a warning box and
        /// otherwise the first two buttons as a yes-no popup.
        /// </summary>
        public static ChoiceDialog Choose(string title, string text, params DialogButton[] buttons)
        {
            if (buttons == null || buttons.Length == 0)
                throw new ArgumentException("at least one button is required", nameof(buttons));
            foreach (var b in buttons)
                if (b == null) throw new ArgumentNullException(nameof(buttons));

            var d = new ChoiceDialog(buttons)
            {
                Title = Localize(title),
                Text = Localize(text),
                Fallback = () =>
                {
                    // A ChoiceDialog with three or more buttons loses everything after the second
                    // in the vanilla fallback.
                    if (buttons.Length == 1)
                        UnifiedPopup.Push(new WarningPopup(title, text, new PopupButtonCallback(() =>
                        {
                            UnifiedPopup.Pop();
                            buttons[0].Click?.Invoke();
                        }), true));
                    else
                        UnifiedPopup.Push(new YesNoPopup(title, text,
                            new PopupButtonCallback(() => { UnifiedPopup.Pop(); buttons[0].Click?.Invoke(); }),
                            new PopupButtonCallback(() => { UnifiedPopup.Pop(); buttons[1].Click?.Invoke(); }),
                            true, true));
                }
            };
            Open(d);
            return d;
        }

        public static MessageDialog Message(string title, string text,
            Action ok = null, string okText = null)
        {
            var d = new MessageDialog(ok)
            {
                Title = Localize(title),
                Text = Localize(text),
                OkText = okText,
                Fallback = () =>
                {
                    UnifiedPopup.Push(new WarningPopup(title, text,
                        new PopupButtonCallback(() => { UnifiedPopup.Pop(); ok?.Invoke(); }),
                        true));
                }
            };
            Open(d);
            return d;
        }

        /// <summary>
        /// A single-line text prompt. A value the validator rejects is not
        /// submitted.
        /// </summary>
        public static InputDialog Input(string title, string value,
            Action<string> submit, Action cancel = null,
            int charLimit = 0, Func<string, bool> validate = null,
            string placeholder = null)
        {
            var d = new InputDialog(submit, cancel, validate)
            {
                Title = Localize(title),
                Value = value,
                CharLimit = charLimit,
                Placeholder = placeholder,
                Fallback = () =>
                {
                    UnifiedPopup.Push(new TextEntryPopup(
                        title, value, placeholder,
                        new PopupButtonCallback(() => { UnifiedPopup.Pop(); cancel?.Invoke(); }),
                        new ValidateTextEntry(s => validate == null || validate(s)),
                        new RetrieveTextEntryResult(s => { UnifiedPopup.Pop(); submit?.Invoke(s); }),
                        true));
                }
            };
            Open(d);
            return d;
        }

        /// <summary>
        /// Close a dialog, whichever event caused it. A dialog already closed is
        /// left alone.
        /// </summary>
        public static void Close(Dialog dialog)
        {
            if (dialog == null || !dialog.IsOpen) return;

            // IsOpen turns false before the provider's Hide runs, so a Hide that calls back into
            // Close returns at once.
            dialog.IsOpen = false;
            // This is what makes ClosedThisFrame true, and in turn
            // UnifiedPopup.WasVisibleThisFrame, for the rest of this frame.
            _closedFrame = Time.frameCount;
            Opened.Remove(dialog);
            // Hide goes to the provider that showed it, which may not be the current one.
            Hide(Providers.Get(dialog.Owner), dialog);
        }

        /// <summary>
        /// Hides one dialog on the given provider.
        /// </summary>
        private static void Hide(DialogProvider p, Dialog dialog)
        {
            if (p == null) return;
            try { p.Hide(dialog); }
            catch (Exception e) { Plugin.Fail("DialogProvider " + dialog.Owner, e); }
        }

        /// <summary>
        /// Drops dialogs left open across a scene change: every dialog opened
        /// before the current frame.
        /// </summary>
        internal static void DropStale()
        {
            // Walks backwards because Close removes entries from Opened.
            for (int i = Opened.Count - 1; i >= 0; i--)
            {
                // A dialog opened during this very frame is kept, since it belongs to the new
                // scene.
                if (Opened[i].Frame >= Time.frameCount) continue;

                var d = Opened[i];
                Close(d);
                Plugin.Trace("dialog dropped on a scene change: " + d.Title);
            }
        }

        /// <summary>
        /// What an answer calls after its callback. A dialog already closed, or
        /// no longer on top, is left alone.
        /// </summary>
        internal static void Finish(Dialog d)
        {
            // A dialog that is no longer on top stays open; only the top one is closed.
            if (!d.IsOpen || Opened.Count == 0 || Opened[Opened.Count - 1] != d) return;
            Close(d);
        }

        /// <summary>
        /// A popup the game pushes itself. Yes-no, warning and text-entry popups
        /// are offered to the provider; true means it drew them and the game's
        /// push is skipped.
        /// </summary>
        internal static bool InterceptPush(PopupBase popup)
        {
            // _passing lets our own fallback pushes reach the game untouched; without it the
            // fallback would be taken again and would loop.
            if (!Bridging) return false;

            var d = FromPopup(popup);
            if (d == null) return false;

            // Vanilla makes Answer leave the popping to the game's callback, since that callback
            // pops the game's stack itself.
            d.Vanilla = true;
            // If the provider declines, the original popup object is pushed as the game meant it.
            d.Fallback = () => UnifiedPopup.Push(popup);
            return Present(d);
        }

        /// <summary>
        /// The game asking for a sign's text. Offered to the provider as an input dialog;
        /// true means it drew it and the game's own text input is skipped.
        /// </summary>
        internal static bool InterceptText(TextReceiver sign, string topic, int charLimit)
        {
            if (!Bridging) return false;

            var d = new InputDialog(sign.SetText, null, null)
            {
                Title = Localize(topic),
                Value = sign.GetText(),
                CharLimit = charLimit,
                Vanilla = true,
                // A provider that leaves hands the request back to the game's own text input.
                Fallback = () => TextInput.instance.RequestText(sign, topic, charLimit),
            };
            return Present(d);
        }

        /// <summary>
        /// The game popping a popup. When the top dialog stands for a game popup
        /// opened at the current stack depth, it is the one being popped: it is
        /// closed and the game's pop is skipped.
        /// </summary>
        internal static bool InterceptPop()
        {
            int n = Opened.Count;
            if (n == 0) return false;

            var d = Opened[n - 1];
            // A dialog of ours was never pushed, and a mismatch means the game is popping one of its
            // own popups that sits above or below ours.
            if (!d.Vanilla || d.Depth != Depth()) return false;

            Close(d);
            return true;
        }

        private static Dialog FromPopup(PopupBase popup)
        {
            if (popup is YesNoPopup yny)
                return new ConfirmDialog(
                    yny.yesCallback == null ? (Action)null : yny.yesCallback.Invoke,
                    yny.noCallback == null ? (Action)null : yny.noCallback.Invoke)
                { Title = yny.header, Text = yny.text };

            if (popup is WarningPopup w)
                return new MessageDialog(
                    w.okCallback == null ? (Action)null : w.okCallback.Invoke)
                { Title = w.header, Text = w.text };

            if (popup is TextEntryPopup te)
                return new InputDialog(
                    te.sendResultCallback == null ? (Action<string>)null : te.sendResultCallback.Invoke,
                    te.cancelCallback == null ? (Action)null : te.cancelCallback.Invoke,
                    te.validationCallback == null ? (Func<string, bool>)null : te.validationCallback.Invoke)
                { Title = te.header, Text = te.text, Placeholder = te.placeholderString };

            return null;
        }

        /// <summary>
        /// The one way a dialog presents itself. A provider that throws counts
        /// as declining.
        /// </summary>
        private static bool Present(Dialog d)
        {
            var provider = Providers.Current;
            if (provider == null) return false;

            // The dialog is open and in Opened before Show, so a provider can answer or close it
            // from inside Show.
            d.IsOpen = true;
            d.Depth = Depth();
            d.Owner = Providers.Owner;
            d.Frame = Time.frameCount;
            Opened.Add(d);

            bool shown;
            try { shown = provider.Show(d); }
            catch (Exception e) { Plugin.Fail("DialogProvider " + Providers.Owner, e); shown = false; }

            // A decline cleans up only if the dialog is still open, so one the provider already
            // closed is not removed twice.
            if (!shown && d.IsOpen)
            {
                d.IsOpen = false;
                Opened.Remove(d);
            }

            Plugin.Trace("dialog " + d.Kind + (d.Vanilla ? " (game)" : "") + (shown ? "" : " (declined)") + ": " + d.Title);
            return shown;
        }

        private static void Open(Dialog d)
        {
            // Declined or without a provider, the game's popup is pushed with _passing set, so the
            // push is not intercepted again.
            if (!Present(d)) Pass(d.Fallback);
        }

        /// <summary>
        /// Takes an owner's open dialogs down, oldest first, so they can be
        /// presented again.
        /// </summary>
        private static List<Dialog> Release(string owner)
        {
            List<Dialog> orphans = null;

            // Walks backwards for RemoveAt; Insert(0) undoes the reverse walk so orphans keep
            // oldest-first order.
            for (int i = Opened.Count - 1; i >= 0; i--)
            {
                var d = Opened[i];
                if (d.Owner != owner) continue;

                d.IsOpen = false;
                Opened.RemoveAt(i);
                // Hide goes to this owner's provider, which may not be the current one.
                Hide(Providers.Get(owner), d);

                if (orphans == null) orphans = new List<Dialog>(2);
                orphans.Insert(0, d);
            }

            return orphans;
        }

        private static void Replace(List<Dialog> orphans)
        {
            if (orphans == null) return;

            // Each orphan is offered again to the current provider; a decline sends it to the
            // game's popup.
            foreach (var d in orphans)
                if (!Present(d)) Pass(d.Fallback);
        }

        /// <summary>
        /// Set while a fallback pushes the game's own popup, so InterceptPush
        /// lets it through.
        /// </summary>
        private static bool _passing;

        /// <summary>
        /// Whether the game's own popups and text requests are offered at all: not while a
        /// fallback passes, with nobody registered, or with Bridge/Dialogs off.
        /// </summary>
        private static bool Bridging => !_passing && Providers.Current != null && Plugin.BridgeDialogs.Value;

        private static void Pass(Action push)
        {
            if (push == null) return;

            _passing = true;
            // finally clears the flag even when the push throws, or every later game popup would
            // skip interception.
            try { push(); }
            finally { _passing = false; }
        }

        private static string Localize(string s)
        {
            var l = Localization.instance;
            // Before Localization exists, or for an empty string, the text is returned unchanged.
            return l != null && !string.IsNullOrEmpty(s) ? l.Localize(s) : s;
        }

        private static readonly Slot<DialogProvider> Providers = new Slot<DialogProvider>();
        private static readonly List<Dialog> Opened = new List<Dialog>(2);

        // The game's popup stack, read for the depth a dialog was opened at.
        private static readonly AccessTools.FieldRef<UnifiedPopup, Stack<PopupBase>> Stack =
            AccessTools.FieldRefAccess<UnifiedPopup, Stack<PopupBase>>("popupStack");
        private static readonly System.Reflection.FieldInfo Instance =
            AccessTools.Field(typeof(UnifiedPopup), "instance");
        private static int _closedFrame = -1;

        private static int Depth()
        {
            var instance = Instance.GetValue(null) as UnifiedPopup;
            // With no popup instance the depth is 0.
            return instance == null ? 0 : Stack(instance).Count;
        }
    }
}
