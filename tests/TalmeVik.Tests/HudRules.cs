/*
 * Pins the value rules of HUD options, element skins and gauges, and how the registries cope with
 * providers that throw or that read the element list while it is pruned. The constructor adds a
 * fresh "rail" element under Owner for every test, so it is present in the element list and in
 * provider call logs. Dispose clears Owner's providers and items, since the registries are static.
 * Several asserts trace numbers, such as slider snapping, hex rounding and colour-stop blending.
 */
using System;
using System.Collections.Generic;
using TalmeVik.API;
using UnityEngine;
using Xunit;

namespace TalmeVik.Tests
{
    /// <summary>The rules HUD elements, their options and skins, and gauges rest on.</summary>
    public sealed class HudRules : IDisposable
    {
        private const string Owner = "test.rules.hud";

        private readonly HudElement _element;

        public HudRules()
        {
            Host.Start();
            _element = HudElements.Add(Owner, "rail", "Rail", new GameObject("rail").AddComponent<RectTransform>());
        }

        public void Dispose()
        {
            HudElements.Unregister(Owner);
            HudElements.RemoveAll(Owner);
            HudGauges.Unregister(Owner);
            HudGauges.RemoveAll(Owner);
        }

        [Fact]
        public void TogglesAndChoicesNormaliseAndRefuseInvalidText()
        {
            // Text is matched without case but without trimming: " TRUE " and "yes" are refused,
            // "False" is accepted and stored as "false".
            HudOption toggle = _element.AddToggle("t", "Toggle", true);
            Assert.False(toggle.Set(" TRUE "));
            Assert.False(toggle.Set("yes"));
            Assert.True(toggle.Set("False"));
            Assert.Equal(("false", false), (toggle.Value, toggle.Bool));

            HudOption choice = _element.AddChoice("c", "Choice", "A", "B");
            // A negative index is refused, while 5 is accepted although only two labels were
            // given.
            Assert.False(choice.Set(-1));
            Assert.True(choice.Set(5));
            Assert.Equal(5, choice.Index);
            Assert.True(choice.Reset());
            Assert.True(choice.IsDefault);
        }

        [Fact]
        public void SlidersSnapToTheirStepFromMinAndClamp()
        {
            // Bounds given as 1 and 0 come out as 0..1, with a step of 0.25. The start value 0.3
            // snaps to 0.25; 0.6 is 2.4 steps from the minimum and becomes 2 steps, 0.5; and 7
            // clamps to 1.
            HudOption slider = _element.AddSlider("s", "Slider", 1f, 0f, 0.25f, 0.3f);
            Assert.Equal((0f, 1f, "0.25"), (slider.Min, slider.Max, slider.Value));
            slider.Set(0.6f);
            Assert.Equal(0.5f, slider.Number);
            slider.Set(7f);
            Assert.Equal(1f, slider.Number);
            Assert.False(slider.Set("NaN"));
            // Display precision differs: two decimals here, a whole number on a 0..100 slider with
            // no step.
            Assert.Equal("0.46", slider.Shown(0.456f));
            Assert.Equal("43", _element.AddSlider("wide", "Wide", 0f, 100f, 0f, 0f).Shown(42.7f));
        }

        [Fact]
        public void ColoursReadAndWriteHexAndTextIsCut()
        {
            // A new colour option is unset, and Color returns the given default.
            HudOption colour = _element.AddColor("k", "Colour", Color.white);
            Assert.Equal((false, Color.white), (colour.HasColor, colour.Color));
            // Each channel is scaled to 255 and rounded: 0.5 gives 127.5, so 128, written as 80.
            Assert.True(colour.Set(new Color(1f, 0.5f, 0f, 0.5f)));
            Assert.Equal("#FF800080", colour.Value);
            // Six digits without '#' are accepted, stored upper-case with '#', and alpha is 1.
            // Five digits are refused, and an empty string clears the colour.
            Assert.True(colour.Set("00ff00"));
            Assert.Equal(("#00FF00", new Color(0f, 1f, 0f, 1f)), (colour.Value, colour.Color));
            Assert.False(colour.Set("#12345"));
            Assert.True(colour.Set(""));
            Assert.False(colour.HasColor);

            HudOption text = _element.AddText("x", "Text");
            // Longer text is accepted but cut to MaxText characters.
            Assert.True(text.Set(new string('a', 250)));
            Assert.Equal(HudOption.MaxText, text.Text.Length);
        }

        [Fact]
        public void ChangesReachListenersThenTheElementEvenPastAThrowingListener()
        {
            HudOption seen = null;
            _element.OptionChanged += o => seen = o;
            HudOption toggle = _element.AddToggle("t", "Toggle");
            toggle.Changed += o => throw new InvalidOperationException("listener");
            // The throwing listener is logged with the option key and exception, and the element's
            // OptionChanged still fires.
            string log = Host.Capture(() => toggle.Set(true));
            Assert.Same(toggle, seen);
            Assert.Contains("HudOption t: InvalidOperationException: listener", log);

            // A removed option no longer reports to its former element.
            Assert.True(_element.RemoveOption("t"));
            seen = null;
            toggle.Set(false);
            Assert.Null(seen);
        }

        [Fact]
        public void SkinsArePickedByIdFallingBackToTheFirst()
        {
            int changed = 0;
            _element.SkinChanged += e => changed++;
            Assert.Equal("", _element.Skin);
            // Adding the first skin makes it current without raising SkinChanged. Only the move to
            // gold and the SetSkin(null) fallback back to plain are counted; setting plain again
            // changes nothing and returns false.
            _element.AddSkin("plain", "Plain");
            _element.AddSkin("gold", "Gold");
            Assert.Equal("plain", _element.Skin);
            Assert.False(_element.SetSkin("missing"));
            Assert.True(_element.SetSkin("gold"));
            Assert.Equal("Gold", _element.CurrentSkin.Name());
            Assert.True(_element.SetSkin(null));
            Assert.False(_element.SetSkin("plain"));
            Assert.Equal(2, changed);
        }

        [Fact]
        public void APruneSurvivesAProviderThatReadsTheListInRemoved()
        {
            var hud = new ReadingHud();
            HudElements.Register(Owner, hud);
            var a = new GameObject("a").AddComponent<RectTransform>();
            var c = new GameObject("c").AddComponent<RectTransform>();
            HudElements.Add(Owner, "a", "A", a);
            HudElement b = HudElements.Add(Owner, "b", "B", new GameObject("b").AddComponent<RectTransform>());
            HudElements.Add(Owner, "c", "C", c);
            // The provider reads the list inside Removed while the prune runs. The prune must
            // still leave rail and b, and it removes from the end: c first, then a.
            UnityEngine.Object.Destroy(a.gameObject);
            UnityEngine.Object.Destroy(c.gameObject);
            Assert.Equal(new[] { _element, b }, HudElements.Snapshot());
            Assert.Equal(new[] { "c", "a" }, hud.Removals);
        }

        [Fact]
        public void AProviderThatIsCurrentAgainHoldsEachElementOnce()
        {
            var low = new HudLog();
            HudElements.Register(Owner, low);
            // The third argument lets the second registration take over, so low loses rail and
            // gets it back once when the other is unregistered. The calls are filtered to rail so
            // that only this element is compared.
            HudElements.Register(Owner + ".high", new HudLog(), 1);
            HudElements.Unregister(Owner + ".high");
            Assert.Equal(new[] { "Added rail", "Removed rail", "Added rail" }, low.Calls.FindAll(c => c.EndsWith(" rail")));
        }

        [Fact]
        public void GaugeSizesAndWarningsClamp()
        {
            HudGauge g = HudGauges.Add(Owner, "clamps", null);
            // Warn clamps to -1..1, Length to at most 900, Thickness to at least 4, Diameter to at
            // most 240, and each Anchor component to 0..1.
            g.Warn = -0.3f;
            Assert.Equal(-1f, g.Warn);
            g.Warn = 1.7f;
            g.Length = 2000f;
            g.Thickness = 1f;
            g.Diameter = 500f;
            g.Anchor = new Vector2(-1f, 2f);
            Assert.Equal((1f, 900f, 4f, 240f, new Vector2(0f, 1f)), (g.Warn, g.Length, g.Thickness, g.Diameter, g.Anchor));
            int revision = g.Revision;
            // 950 clamps to the 900 already held, so nothing changes and Revision stays as it was.
            g.Length = 950f;
            Assert.Equal(revision, g.Revision);
            // The value is clamped to the maximum, so 5 of 4 gives a fraction of 1; a maximum of 0
            // gives 0 rather than dividing by zero.
            g.Set(5f, 4f);
            Assert.Equal(1f, g.Fraction);
            g.Set(5f, 0f);
            Assert.Equal(0f, g.Fraction);
        }

        [Fact]
        public void ColourStopsStepOrBlendTowardsTheFill()
        {
            var red = new Color(1f, 0f, 0f);
            var blue = new Color(0f, 0f, 1f);
            HudGauge g = HudGauges.Add(Owner, "stops", null);
            Assert.Equal(g.Fill, g.ColorAt(0.5f));
            // Stops added out of order are sorted. Stepped, a value takes the first stop at or
            // above it, and Fill above the last.
            g.AddStop(0.6f, blue);
            g.AddStop(0.2f, red);
            Assert.Equal(red, g.ColorAt(0.1f));
            Assert.Equal(blue, g.ColorAt(0.5f));
            Assert.Equal(g.Fill, g.ColorAt(0.9f));
            g.Blend = true;
            // Blended, 0.5 lies (0.5-0.2)/(0.6-0.2)=0.75 of the way from red to blue; 0.8 lies 0.5
            // of the way from the 0.6 stop to Fill at 1.
            Assert.Equal(Color.Lerp(red, blue, 0.75f), g.ColorAt(0.5f));
            Assert.Equal(Color.Lerp(blue, g.Fill, 0.5f), g.ColorAt(0.8f));
            // The array replaces the stops' colours by position. With one entry, only the 0.2 stop
            // turns white, so 0.5 blends white to blue at 0.75.
            Assert.Equal(Color.Lerp(Color.white, blue, 0.75f), g.ColorAt(0.5f, g.Fill, new[] { Color.white }));
        }

        [Fact]
        public void AThrowingGaugeProviderCountsAsDeclining()
        {
            // A provider that throws in Added counts as declining: the gauge is not hosted and the
            // exception is logged with the provider's owner.
            HudGauges.Register(Owner, new ThrowingGauges());
            HudGauge g = null;
            string log = Host.Capture(() => g = HudGauges.Add(Owner, "thrown", null));
            Assert.False(g.Hosted);
            Assert.Contains("GaugeProvider " + Owner + ": InvalidOperationException", log);
        }

        /// <summary>Redraws from the list when an element goes, as a UI mod does.</summary>
        private sealed class ReadingHud : HudProvider
        {
            public readonly List<string> Removals = new List<string>();
            public override void Added(HudElement element) { }

            public override void Removed(HudElement element)
            {
                Removals.Add(element.Id);
                // Reads the list inside Removed, the re-entry that the prune must survive.
                HudElements.Snapshot();
            }
        }

        private sealed class ThrowingGauges : GaugeProvider
        {
            /// <summary>
            /// Only Added is overridden, and it always throws.
            /// </summary>
            public override bool Added(HudGauge gauge) => throw new InvalidOperationException("broken");
        }
    }
}
