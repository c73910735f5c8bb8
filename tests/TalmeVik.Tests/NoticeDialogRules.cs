/*
 * Tests for the xUnit notice and dialog registries, each run against a fresh host from Host.Start.
 * Each test registers NoticeSink or DialogSink providers under fixed owner names. It then drives
 * Notices or Dialogs and checks what the sinks saw, what the game's MessageHud printed into
 * Host.Capture output, or which game popup is on top. Dispose unregisters both owners from both
 * registries and clears the HUD's hidden flag, so state that one test leaves on the shared HUD and
 * registries does not reach the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVik.API;
using UnityEngine;
using Xunit;

namespace TalmeVik.Tests
{
    /// <summary>The rules notices and dialogs rest on: who shows them, what falls back to the game, and answers.</summary>
    public sealed class NoticeDialogRules : IDisposable
    {
        /// <summary>
        /// Dispose clears only Owner and Other, so a test that uses any other owner name, such as
        /// "test.rules.low", must unregister it itself.
        /// </summary>
        private const string Owner = "test.rules.notices";
        private const string Other = "test.rules.other";

        public NoticeDialogRules() => Host.Start();

        public void Dispose()
        {
            foreach (string o in new[] { Owner, Other })
            {
                Notices.Unregister(o);
                Dialogs.Unregister(o);
            }
            // The hidden flag set in HiddenHudSwallowsWhatIsNotShownWhenHidden lives on the shared
            // HUD instance and must be reset here.
            Game.Hud().m_userHidden = false;
        }

        [Fact]
        public void HighestPriorityShowsNoticesAndTheLatestWinsATie()
        {
            var low = new NoticeSink();
            var high = new NoticeSink();
            var tie = new NoticeSink();
            Notices.Register(Owner, high, 5);
            Notices.Register("test.rules.low", low, 0);
            // Other ties Owner at priority 5 but registers later, so it becomes the active
            // provider.
            Notices.Register(Other, tie, 5);
            Notices.Unregister("test.rules.low");
            // "one" reaches tie, not high: the later of two equal priorities wins, and low has
            // already left.
            Host.Capture(() => Notices.Show("one"));
            Notices.Unregister(Other);
            // With Other gone, Owner at 5 is the highest left, so "two" reaches high.
            Host.Capture(() => Notices.Show("two"));
            Assert.Equal(new[] { "one" }, tie.Seen.Select(n => n.Text));
            Assert.Equal(new[] { "two" }, high.Seen.Select(n => n.Text));
            Assert.Empty(low.Seen);
        }

        [Fact]
        public void DeclinedOrThrowingProvidersFallBackToTheGameAndAreNotJournaled()
        {
            // A Take that returns false declines the notice, so it falls back to the game.
            var sink = new NoticeSink { Take = n => false };
            Notices.Register(Owner, sink);
            string declined = Host.Capture(() => Notices.Show("Declined", NoticeKind.Center, log: false));
            // The game prints the declined notice, and because log is false there is no "log:"
            // journal line.
            Assert.Equal("[MessageHud] Center: Declined" + Environment.NewLine, declined);

            // Replacing Take on the registered sink changes its behaviour without registering
            // again.
            sink.Take = n => throw new InvalidOperationException("broken");
            string thrown = Host.Capture(() => Notices.Biome("Meadows"));
            // The exception is caught and logged as a warning naming the owner, and the biome
            // notice still falls back to the game with its stinger.
            Assert.Contains("[Warning:TalmeVik API] NoticeProvider " + Owner + ": InvalidOperationException: broken", thrown);
            Assert.Contains("[MessageHud] Biome: Meadows (stinger)", thrown);
        }

        [Fact]
        public void OnlyShownNoticesAreJournaledAndBiomesNever()
        {
            Notices.Register(Owner, new NoticeSink());
            // The sink takes the unlock, so the only output is the journal line; the game prints
            // no notice.
            Assert.Equal("[MessageHud] log: Tin: Smelt it" + Environment.NewLine, Host.Capture(() => Notices.Unlock(null, "Tin", "Smelt it")));
            // A shown biome notice writes nothing, because biomes are never journaled.
            Assert.Equal("", Host.Capture(() => Notices.Biome("Swamp")));
            Assert.Equal("", Host.Capture(() => Notices.Show("Quiet", log: false)));
            // NoticeKind.Unlock is rejected by Show, so unlocks must go through Notices.Unlock.
            Assert.Throws<ArgumentException>(() => Notices.Show("x", NoticeKind.Unlock));
        }

        [Fact]
        public void HiddenHudSwallowsWhatIsNotShownWhenHidden()
        {
            var sink = new NoticeSink();
            Notices.Register(Owner, sink);
            Game.Hud().m_userHidden = true;
            // While the HUD is user-hidden, a normal notice is neither printed nor passed to the
            // sink.
            Assert.Equal("", Host.Capture(() => Notices.Show("Hidden")));
            Host.Capture(() => Notices.Biome("Plains"));
            // The biome notice still reaches the sink while hidden, so only "Plains" is seen.
            Assert.Equal(new[] { "Plains" }, sink.Seen.Select(n => n.Text));
        }

        [Fact]
        public void ShownListenersHearGameMessagesThatTheGameStillShows()
        {
            Notice heard = null;
            Action<Notice> listen = n => heard = n;
            Notices.Shown += listen;
            try
            {
                // Calling the game directly still prints, and Shown listeners hear it with Vanilla
                // set.
                string game = Host.Capture(() => MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Boss"));
                Assert.Equal((NoticeKind.Center, "Boss", true), (heard.Kind, heard.Text, heard.Vanilla));
                Assert.Contains("[MessageHud] Center: Boss", game);
            }
            finally { Notices.Shown -= listen; }
        }

        [Fact]
        public void AnswersRunOnceAndInvalidInputIsIgnored()
        {
            Dialogs.Register(Owner, new DialogSink());
            int submitted = 0;
            // validate rejects any string of two characters or fewer.
            InputDialog input = Dialogs.Input("Name", "", s => submitted++, validate: s => s.Length > 2);
            input.Submit("ab");
            // "ab" fails validation, so the dialog stays open and the callback does not run.
            Assert.True(input.IsOpen);
            input.Submit("abc");
            // After the successful submit, Cancel adds no second answer, so submitted stays at 1.
            input.Cancel();
            Assert.Equal(1, submitted);

            var picked = new List<int>();
            ChoiceDialog choice = Dialogs.Choose("Pick", "", new DialogButton("A", () => picked.Add(0)), new DialogButton("B", () => picked.Add(1)), new DialogButton("C", () => picked.Add(2)));
            // Index 7 is out of range for three buttons, so it is ignored and the dialog stays
            // open.
            choice.Choose(7);
            Assert.True(choice.IsOpen);
            // Cancel here runs the button at index 2, "C", which is the 2 in the final picked
            // list.
            choice.Cancel();
            ChoiceDialog none = Dialogs.Choose("Pick", "", new DialogButton("A", () => picked.Add(0)));
            // A CancelIndex of -1 makes Cancel close the dialog without running any button.
            none.CancelIndex = -1;
            none.Cancel();
            Assert.Equal(new[] { 2 }, picked);
            Assert.False(none.IsOpen);
            // A choice with no buttons is rejected.
            Assert.Throws<ArgumentException>(() => Dialogs.Choose("Pick", ""));
        }

        [Fact]
        public void DecliningOrThrowingProvidersHandDialogsToTheGamePopup()
        {
            var sink = new DialogSink { Take = d => false };
            Dialogs.Register(Owner, sink);
            int yes = 0;
            Dialogs.Confirm("Leave", "Sure?", () => yes++);
            // The declined confirm is handed to the game as a YesNoPopup whose yes callback runs
            // the dialog's action.
            var popup = Assert.IsType<YesNoPopup>(Host.TopPopup());
            popup.yesCallback();
            Assert.Equal(1, yes);

            sink.Take = d => throw new InvalidOperationException("broken");
            string name = null;
            Host.Capture(() => Dialogs.Input("Rename", "old", s => name = s, validate: s => s.Length > 0));
            var entry = Assert.IsType<TextEntryPopup>(Host.TopPopup());
            // The popup's validation forwards to the dialog's validate, so "" fails.
            Assert.False(entry.validationCallback(""));
            entry.sendResultCallback("new");
            Assert.Equal("new", name);
            // Sending the result runs the callback, pops the popup and leaves no dialog open.
            Assert.Null(Host.TopPopup());
            Assert.False(Dialogs.IsOpen);
        }

        [Fact]
        public void OpenDialogsAreRepresentedWhenTheirProviderRegistersAgainOrLeaves()
        {
            var low = new DialogSink();
            var high = new DialogSink();
            Dialogs.Register(Other, low);
            Dialogs.Register(Owner, high, 1);
            int ok = 0;
            MessageDialog d = Dialogs.Message("Hello", "", () => ok++);
            var again = new DialogSink();
            // Registering Owner again replaces high with again: d is hidden from high and shown by
            // again.
            Dialogs.Register(Owner, again, 1);
            Dialogs.Unregister(Owner);
            // Unregistering Owner hides d from again as well and hands it to low at the default
            // priority, while d stays open throughout.
            Assert.Equal(new Dialog[] { d }, high.Hidden);
            Assert.Equal(new Dialog[] { d }, again.Hidden);
            Assert.Equal(new Dialog[] { d }, low.Shown);
            Assert.True(d.IsOpen);

            Dialogs.Unregister(Other);
            // With no provider left, d falls back to a WarningPopup whose ok callback runs d's
            // action.
            var popup = Assert.IsType<WarningPopup>(Host.TopPopup());
            popup.okCallback();
            Assert.Equal(1, ok);
        }

        [Fact]
        public void AClosedDialogIsHiddenByTheProviderThatShowedIt()
        {
            var first = new DialogSink();
            var later = new DialogSink();
            Dialogs.Register(Other, first);
            ConfirmDialog x = Dialogs.Confirm("x", "", () => { });
            Dialogs.Register(Owner, later, 5);
            x.Yes();
            // Registering a higher provider later does not move x, so closing x hides it on first,
            // the provider that showed it.
            Assert.Equal(new Dialog[] { x }, first.Hidden);
            Assert.Empty(later.Hidden);
        }

        [Fact]
        public void AGamePopBeneathOurDialogPopsTheGamePopup()
        {
            UnifiedPopup.Push(new WarningPopup("Game", "", null, true));
            Dialogs.Register(Owner, new DialogSink());
            MessageDialog ours = Dialogs.Message("Ours", "");
            // Popping the game popup beneath our open dialog removes that game popup and leaves
            // ours open.
            UnifiedPopup.Pop();
            Assert.Null(Host.TopPopup());
            Assert.True(ours.IsOpen);
            // Closing here keeps the dialog from staying open into the next test.
            ours.Close();
        }
    }

    internal static class Game
    {
        /// <summary>
        /// Reads the HUD singleton from its static m_instance field through Harmony's AccessTools
        /// reflection.
        /// </summary>
        public static Hud Hud() => (Hud)HarmonyLib.AccessTools.Field(typeof(Hud), "m_instance").GetValue(null);
    }
}
