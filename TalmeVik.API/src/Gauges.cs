using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace TalmeVik.API
{
    /// <summary>One colour at the fraction it reads at.</summary>
    public sealed class GaugeStop
    {
        /// <summary>Where along the gauge it applies, 0 to 1.</summary>
        public float At { get; }

        /// <summary>The colour.</summary>
        public Color Color { get; }

        internal GaugeStop(float at, Color color)
        {
            At = at;
            Color = color;
        }
    }

    /// <summary>
    /// A gauge offered to the hud, keyed by owner and id.
    /// </summary>
    public sealed class HudGauge
    {
        private GaugeShape _shape;

        private Sprite _icon;

        private string _title;

        private bool _blend;

        private Vector2 _offset;

        private bool _hosted;

        /// <summary>
        /// Shares the static AllShapes array until Shapes is set; the setter clones anything a
        /// caller passes in.
        /// </summary>
        private GaugeShape[] _shapes = AllShapes;

        private GaugeReadout _readout = GaugeReadout.Value;

        private float _warn = -1f;

        private Vector2 _anchor = new Vector2(0.5f, 0.14f);

        private float _length = 220f;

        private float _thickness = 14f;

        private float _diameter = 72f;

        /// <summary>The mod that added it.</summary>
        public string Owner { get; }

        /// <summary>Its id within that mod.</summary>
        public string Id { get; }

        /// <summary>
        /// Owner/Id: stable, and collision-free while '/' stays out of ids.
        /// </summary>
        public string Key => Owner + "/" + Id;

        /// <summary>
        /// The amount as it reads; <see cref="Fraction"/> clamps it against <see cref="Max"/>.
        /// </summary>
        public float Value { get; set; }

        /// <summary>The amount at which the gauge reads full; no fraction over it, whatever <see cref="Value"/> is.</summary>
        public float Max { get; set; } = 1f;

        /// <summary>
        /// Value over Max, 0 to 1.
        /// </summary>
        public float Fraction => Max > 0f
            ? Mathf.Clamp01(Value / Max)
            : 0f;

        /// <summary>True once <see cref="SetFill"/> has been used since the last <see cref="ResetFill"/>.</summary>
        public bool HasFill { get; private set; }

        /// <summary>The fill colour; set by <see cref="SetFill"/>, restored by <see cref="ResetFill"/>.</summary>
        public Color Fill { get; private set; } = new Color(0.94f, 0.78f, 0.38f);

        /// <summary>
        /// The text in the gauge's middle where it has one, null to leave it to the provider.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Changing Busy neither counts a revision nor tells the provider.
        /// </summary>
        public bool Busy { get; set; }

        /// <summary>The gauge's title where it has one, null for none of its own.</summary>
        public string Title
        {
            get => _title;
            set
            {
                if (_title == value)
                {
                    return;
                }

                _title = value;
                Touch();
            }
        }

        /// <summary>The shape it is drawn as.</summary>
        public GaugeShape Shape
        {
            get => _shape;
            set
            {
                if (_shape == value)
                {
                    return;
                }

                _shape = value;
                Touch();
            }
        }

        /// <summary>
        /// The shapes this gauge can appear as; null or empty for all of them.
        /// </summary>
        public GaugeShape[] Shapes
        {
            // A copy, so a caller that writes into it changes neither this gauge nor the shared
            // AllShapes array.
            get => (GaugeShape[])_shapes.Clone();
            set
            {
                // The caller's array is copied, so changing it afterwards does not change the
                // shapes offered.
                _shapes = value == null || value.Length == 0 ? AllShapes : (GaugeShape[])value.Clone();
                Touch();
            }
        }

        /// <summary>How the value is read out beside the gauge.</summary>
        public GaugeReadout Readout
        {
            get => _readout;
            set
            {
                if (_readout == value)
                {
                    return;
                }

                _readout = value;
                Touch();
            }
        }

        /// <summary>The gauge's icon, or null.</summary>
        public Sprite Icon
        {
            get => _icon;
            set
            {
                if (_icon == value)
                {
                    return;
                }

                _icon = value;
                Touch();
            }
        }

        /// <summary>Whether the colour between one stop and the next changes gradually instead of stepping.</summary>
        public bool Blend
        {
            get => _blend;
            set
            {
                if (_blend == value)
                {
                    return;
                }

                _blend = value;
                Touch();
            }
        }

        /// <summary>A warning fraction, -1 for none; otherwise clamped 0-1.</summary>
        public float Warn
        {
            get => _warn;
            set
            {
                // Every negative becomes -1, so a single sentinel means no warning; for example
                // -0.3 becomes -1 and 1.7 becomes 1.
                value = value < 0f
                    ? -1f
                    : Mathf.Clamp01(value);
                // A value that clamps to the current one is no change and raises nothing.
                if (_warn == value)
                {
                    return;
                }

                _warn = value;
                Touch();
            }
        }

        /// <summary>Its anchor in the region given to the provider, 0 to 1 each way measured from the bottom left.</summary>
        public Vector2 Anchor
        {
            get => _anchor;
            set
            {
                value = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
                if (_anchor == value)
                {
                    return;
                }

                _anchor = value;
                Touch();
            }
        }

        /// <summary>An offset from its anchor, in unscaled points.</summary>
        public Vector2 Offset
        {
            get => _offset;
            set
            {
                if (_offset == value)
                {
                    return;
                }

                _offset = value;
                Touch();
            }
        }

        /// <summary>
        /// The bar's own length, in unscaled points; clamped 40..900.
        /// </summary>
        public float Length
        {
            get => _length;
            set
            {
                // For example, a length of 2000 is stored as 900, and setting it to 950 afterwards
                // changes nothing and raises no update.
                value = Mathf.Clamp(value, 40f, 900f);
                if (_length == value)
                {
                    return;
                }

                _length = value;
                Touch();
            }
        }

        /// <summary>
        /// Its thickness, in unscaled points; clamped 4..48.
        /// </summary>
        public float Thickness
        {
            get => _thickness;
            set
            {
                value = Mathf.Clamp(value, 4f, 48f);
                if (_thickness == value)
                {
                    return;
                }

                _thickness = value;
                Touch();
            }
        }

        /// <summary>
        /// Its diameter, in unscaled points; clamped 24..240.
        /// </summary>
        public float Diameter
        {
            get => _diameter;
            set
            {
                value = Mathf.Clamp(value, 24f, 240f);
                if (_diameter == value)
                {
                    return;
                }

                _diameter = value;
                Touch();
            }
        }

        /// <summary>Whether the gauge is shown at all.</summary>
        public bool Visible { get; set; } = true;

        /// <summary>
        /// Sets the fill colour.
        /// </summary>
        public void SetFill(Color color)
        {
            // Fill, Value, Max, Text and Visible do not call Touch, so providers see those changes
            // only by reading the gauge, not through Updated or Revision.
            Fill = color;
            HasFill = true;
        }

        /// <summary>Back to the gauge's own default fill.</summary>
        public void ResetFill()
        {
            Fill = new Color(0.94f, 0.78f, 0.38f);
            HasFill = false;
        }

        /// <summary>Sets value and max together.</summary>
        public void Set(float value, float max)
        {
            Value = value;
            Max = max;
        }

        private readonly List<GaugeStop> _stops = new List<GaugeStop>(2);

        /// <summary>The stops added so far, in order of their positions.</summary>
        public IReadOnlyList<GaugeStop> Stops => _stops;

        /// <summary>A colour from this position on.</summary>
        public GaugeStop AddStop(float at, Color color)
        {
            var stop = new GaugeStop(Mathf.Clamp01(at), color);
            int i = 0;
            // Using <= places a new stop after any with the same position, so stops that tie keep
            // the order they were added in.
            while (i < _stops.Count && _stops[i].At <= stop.At)
            {
                i++;
            }

            _stops.Insert(i, stop);
            Touch();
            return stop;
        }

        /// <summary>Removes every stop.</summary>
        public void ClearStops()
        {
            if (_stops.Count == 0)
            {
                return;
            }

            _stops.Clear();
            Touch();
        }

        /// <summary>Whether <see cref="Shapes"/> names this shape.</summary>
        public bool Offers(GaugeShape shape)
        {
            return Array.IndexOf(_shapes, shape) >= 0;
        }

        /// <summary>The colour the stops give a fraction, or <see cref="Fill"/> where none has a say; blended where <see cref="Blend"/> is on.</summary>
        public Color ColorAt(float fraction)
        {
            return ColorAt(fraction, Fill, null);
        }

        /// <summary>
        /// As <see cref="ColorAt(float)"/>, with <paramref name="fill"/> in place of the fill and,
        /// where given, <paramref name="stopColors"/> in place of the stops' own colours.
        /// </summary>
        public Color ColorAt(float fraction, Color fill, Color[] stopColors)
        {
            int n = _stops.Count;
            for (int i = 0; i < n; i++)
            {
                GaugeStop stop = _stops[i];
                // The first stop at or beyond the fraction decides the colour; a fraction above
                // every stop falls through to the fill.
                if (fraction > stop.At)
                {
                    continue;
                }

                Color c = StopColor(i, stopColors);
                // The first stop has nothing before it to blend from, so fractions at or below it
                // read its colour flat.
                if (!_blend || i == 0)
                {
                    return c;
                }

                float from = _stops[i - 1].At;
                // Two stops at the same position would divide by zero, so the later colour is
                // taken whole. For example, stops at 0.2 and 0.6 read at 0.5 give a span of 0.75.
                float span = stop.At > from
                    ? (fraction - from) / (stop.At - from)
                    : 1f;
                return Color.Lerp(StopColor(i - 1, stopColors), c, span);
            }

            if (!_blend || n == 0)
            {
                return fill;
            }

            float start = _stops[n - 1].At;
            // Past the last stop the blend runs on to the fill at 1; a last stop at 1 leaves
            // nothing to span, so the fill is used.
            float rest = start < 1f
                ? (fraction - start) / (1f - start)
                : 1f;
            return Color.Lerp(StopColor(n - 1, stopColors), fill, rest);
        }

        private Color StopColor(int i, Color[] over)
        {
            // A shorter override array covers only the first stops; the rest keep their own
            // colours.
            return over != null && i < over.Length
                ? over[i]
                : _stops[i].Color;
        }

        /// <summary>Whether a provider is hosting it at the moment.</summary>
        public bool Hosted => _hosted;

        /// <summary>
        /// The element the hosting provider shows it with; cleared when it stops being hosted.
        /// </summary>
        public HudElement Element { get; set; }

        /// <summary>Raised where <see cref="Hosted"/> changes.</summary>
        public event Action<HudGauge> HostedChanged;

        /// <summary>Counts the changes made to it.</summary>
        public int Revision { get; private set; }

        internal HudGauge(string owner, string id, string title)
        {
            Owner = owner;
            Id = id;
            _title = title;
        }

        internal void Host(bool on)
        {
            if (_hosted == on)
            {
                return;
            }

            _hosted = on;
            if (!on)
            {
                // The element is cleared before HostedChanged runs, so handlers never see a stale
                // element on an unhosted gauge.
                Element = null;
            }

            Action<HudGauge> h = HostedChanged;
            if (h == null)
            {
                return;
            }

            try
            {
                h(this);
            }
            catch (Exception e)
            {
                // A throwing handler is reported and swallowed, so the registry's loop goes on
                // with the remaining gauges.
                Plugin.Fail("HudGauge " + Key + " HostedChanged", e);
            }
        }

        private void Touch()
        {
            Revision++;
            HudGauges.Touch(this);
        }

        private static readonly GaugeShape[] AllShapes =
        {
            GaugeShape.Bar,
            GaugeShape.Column,
            GaugeShape.Ring,
            GaugeShape.Arc,
            GaugeShape.Square,
        };
    }

    /// <summary>
    /// Hosts the gauges mods add over <see cref="HudGauges"/>; only the current registration is offered them.
    /// </summary>
    [SuppressMessage("Maintainability", "CS1591",
        Justification = "Inherit from this; its methods are one line each.")]
    public abstract class GaugeProvider
    {
        /// <summary>
        /// Answers whether it is carrying the gauge.
        /// </summary>
        public abstract bool Added(HudGauge gauge);

        /// <summary>The gauge stopped being hosted, or is gone.</summary>
        public virtual void Removed(HudGauge gauge)
        {
        }

        /// <summary>A field of the gauge changed.</summary>
        public virtual void Updated(HudGauge gauge)
        {
        }
    }

    /// <summary>
    /// Lets an optional mod offer <see cref="HudGauge"/>s to the registered provider.
    /// </summary>
    public static class HudGauges
    {
        private static GaugeProvider _fed;

        /// <summary>Who registered _fed, named when it fails after another provider took over.</summary>
        private static string _fedOwner;

        /// <summary>Whether someone is offering.</summary>
        public static bool HasProvider => Providers.Current != null;

        /// <summary>Registers a provider for owner.</summary>
        public static void Register(string owner, GaugeProvider provider, int priority = 0)
        {
            Providers.Set(owner, provider, priority);
            Feed();
        }

        /// <summary>True where owner had a provider registered.</summary>
        public static bool Unregister(string owner)
        {
            if (!Providers.Remove(owner))
            {
                return false;
            }

            Feed();
            return true;
        }

        /// <summary>
        /// Adds a gauge, replacing one with the same owner and id; title may be null for none of its own.
        /// </summary>
        public static HudGauge Add(string owner, string id, string title)
        {
            if (string.IsNullOrEmpty(owner))
            {
                throw new ArgumentException("owner is required", "owner");
            }

            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("id is required", "id");
            }

            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (Items[i].Owner == owner && Items[i].Id == id)
                {
                    Drop(i);
                }
            }

            var gauge = new HudGauge(owner, id, title);
            Items.Add(gauge);
            // Offered to the provider last fed rather than the current one; Feed keeps the two
            // equal after every registration change.
            Offer(_fed, gauge);
            return gauge;
        }

        /// <summary>True where it was added and not yet removed.</summary>
        public static bool Remove(HudGauge gauge)
        {
            int i = Items.IndexOf(gauge);
            if (i < 0)
            {
                return false;
            }

            Drop(i);
            return true;
        }

        /// <summary>Removes every gauge of this owner; how many there were.</summary>
        public static int RemoveAll(string owner)
        {
            int n = 0;
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (Items[i].Owner != owner)
                {
                    continue;
                }

                Drop(i);
                n++;
            }

            return n;
        }

        /// <summary>What it added and has not removed; null where none.</summary>
        public static HudGauge Find(string owner, string id)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i].Owner == owner && Items[i].Id == id)
                {
                    return Items[i];
                }
            }

            return null;
        }

        /// <summary>Everything offered and not removed, in the order added; a copy.</summary>
        public static HudGauge[] Snapshot()
        {
            return Items.ToArray();
        }

        internal static void Touch(HudGauge g)
        {
            GaugeProvider p = _fed;
            // Only gauges the provider accepted hear of updates; a declined gauge stays in the
            // list but is silent.
            if (p == null || !g.Hosted || !Items.Contains(g))
            {
                return;
            }

            try
            {
                p.Updated(g);
            }
            catch (Exception e)
            {
                Plugin.Fail("GaugeProvider " + Providers.Owner, e);
            }
        }

        private static void Drop(int i)
        {
            HudGauge g = Items[i];
            Items.RemoveAt(i);
            Withdraw(_fed, g);
        }

        private static void Feed()
        {
            GaugeProvider now = Providers.Current;
            if (ReferenceEquals(now, _fed))
            {
                return;
            }

            // Every gauge is withdrawn from the old provider before any is offered to the new one,
            // so no gauge is hosted by both.
            GaugeProvider left = _fed;
            _fed = now;
            for (int i = 0; i < Items.Count; i++)
            {
                Withdraw(left, Items[i]);
            }

            _fedOwner = Providers.Owner;
            for (int i = 0; i < Items.Count; i++)
            {
                Offer(now, Items[i]);
            }
        }

        private static void Offer(GaugeProvider p, HudGauge g)
        {
            if (p == null)
            {
                return;
            }

            bool host = false;
            try
            {
                // A throwing provider counts as declining: host stays false and the gauge reads
                // unhosted.
                host = p.Added(g);
            }
            catch (Exception e)
            {
                Plugin.Fail("GaugeProvider " + Providers.Owner, e);
            }

            g.Host(host);
        }

        private static void Withdraw(GaugeProvider p, HudGauge g)
        {
            // A gauge never accepted gets no Removed call, but Host(false) still runs so its state
            // is consistent.
            if (p == null || !g.Hosted)
            {
                g.Host(false);
                return;
            }

            try
            {
                p.Removed(g);
            }
            catch (Exception e)
            {
                Plugin.Fail("GaugeProvider " + _fedOwner, e);
            }

            // Runs even when Removed throws, so the gauge never stays marked as hosted.
            g.Host(false);
        }

        private static readonly Slot<GaugeProvider> Providers = new Slot<GaugeProvider>();

        private static readonly List<HudGauge> Items = new List<HudGauge>(4);
    }
}
