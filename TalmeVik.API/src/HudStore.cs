using System;
using System.Globalization;
using UnityEngine;

namespace TalmeVik.API
{
    /// <summary>One option row: its kind, its value as text, and what that text reads as.</summary>
    public sealed class HudOption
    {
        /// <summary>The longest text a text option keeps.</summary>
        public const int MaxText = 200;

        private string _value;

        private bool _bool;

        private int _index;

        private float _number;

        private Color _color;

        private bool _ownColor;

        internal Action<HudOption> Owner;

        /// <summary>The option's key; required.</summary>
        public string Id
        {
            get;
        }

        /// <summary>What kind of value it holds.</summary>
        public HudOptionKind Kind
        {
            get;
        }

        /// <summary>The tab it is shown on; chosen from its kind at first.</summary>
        public HudTab Tab
        {
            get;
            set;
        }

        /// <summary>Its label; the id where null.</summary>
        public Func<string> Label
        {
            get;
            set;
        }

        /// <summary>Its section heading, or null.</summary>
        public Func<string> Section
        {
            get;
            set;
        }

        /// <summary>The names a choice picks from.</summary>
        public Func<string[]> Choices
        {
            get;
            set;
        }

        /// <summary>Turns a slider's number into text; null for the default format.</summary>
        public Func<float, string> Format
        {
            get;
            set;
        }

        /// <summary>Whether the row may be used; null for always.</summary>
        public Func<bool> Enabled
        {
            get;
            set;
        }

        /// <summary>The lowest a slider takes.</summary>
        public float Min
        {
            get;
        }

        /// <summary>The highest a slider takes.</summary>
        public float Max
        {
            get;
        }

        /// <summary>A slider's step; 0 for none.</summary>
        public float Step
        {
            get;
        }

        /// <summary>The value it starts at, and Reset returns it to.</summary>
        public string Default
        {
            get;
        }

        /// <summary>The colour a colour option reads while it has none of its own.</summary>
        public Color DefaultColor
        {
            get;
        }

        /// <summary>The value as text.</summary>
        public string Value
        {
            get
            {
                return _value;
            }
        }

        /// <summary>What it currently says; false for anything that is not a toggle.</summary>
        public bool Bool
        {
            get
            {
                return _bool;
            }
        }

        /// <summary>What it currently says; 0 for anything that is not a choice.</summary>
        public int Index
        {
            get
            {
                return _index;
            }
        }

        /// <summary>What it currently says; 0 for anything that is not a slider.</summary>
        public float Number
        {
            get
            {
                return _number;
            }
        }

        /// <summary>Its colour; DefaultColor where it has none of its own.</summary>
        public Color Color
        {
            get
            {
                return _ownColor ? _color : DefaultColor;
            }
        }

        /// <summary>Whether it holds a colour of its own.</summary>
        public bool HasColor
        {
            get
            {
                return _ownColor;
            }
        }

        /// <summary>What it currently says; the same as <c>Value</c>, under the more natural name for a string.</summary>
        public string Text
        {
            get
            {
                return _value;
            }
        }

        /// <summary>Whether it holds its default value.</summary>
        public bool IsDefault
        {
            get
            {
                return _value == Default;
            }
        }

        /// <summary>Whether Enabled lets it be used; true where Enabled is null or throws.</summary>
        public bool Usable
        {
            get
            {
                return Enabled == null || Safe(Enabled);
            }
        }

        /// <summary>Raised after the value changes.</summary>
        public event Action<HudOption> Changed;

        internal HudOption(string id, HudOptionKind kind, Func<string> label,
            string value, float min = 0f, float max = 1f, float step = 0f,
            Color color = default)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("id is required", "id");
            }

            Id = id;
            Kind = kind;
            Label = label;
            // Reversed bounds are swapped, so Min never exceeds Max; for example 5 and 1 become 1
            // and 5.
            Min = Math.Min(min, max);
            Max = Math.Max(min, max);
            Step = step < 0f ? 0f : step;
            DefaultColor = color;
            switch (kind)
            {
                case HudOptionKind.Color:
                    Tab = HudTab.Colors;
                    break;
                case HudOptionKind.Toggle:
                case HudOptionKind.Text:
                    Tab = HudTab.Behavior;
                    break;
                default:
                    Tab = HudTab.Look;
                    break;
            }

            // An invalid default falls back to the kind's neutral value, so Default always parses
            // and Load cannot throw.
            Default = Normalize(value, out _) ?? Fallback();
            Load(Default);
        }

        /// <summary>Sets the value from text; false where it is invalid or unchanged.</summary>
        public bool Set(string raw)
        {
            bool ok;
            string v = Normalize(raw, out ok);
            // Normalised text is compared, so " TRUE " against "true" is no change and raises
            // nothing.
            if (!ok || v == _value)
            {
                return false;
            }

            Load(v);
            // Subscribers run before the internal owner callback, and one that throws does not
            // stop the owner from hearing.
            var c = Changed;
            if (c != null)
            {
                try
                {
                    c(this);
                }
                catch (Exception e)
                {
                    Plugin.Fail("HudOption " + Id, e);
                }
            }

            Owner?.Invoke(this);
            return true;
        }

        /// <summary>Sets a toggle.</summary>
        public bool Set(bool value)
        {
            return Set(value ? "true" : "false");
        }

        /// <summary>Sets a choice's index.</summary>
        public bool Set(int value)
        {
            return Set(value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Sets a slider's number.</summary>
        public bool Set(float value)
        {
            // The "R" format round-trips the float, so Normalize reads back exactly the number
            // given before snapping it.
            return Set(value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>Sets a colour, written as hex.</summary>
        public bool Set(Color value)
        {
            return Set(Hex(value));
        }

        /// <summary>Back to the value the row had at registration; whether anything changed.</summary>
        public bool Reset()
        {
            return Set(Default);
        }

        /// <summary>The text shown for a slider's value.</summary>
        public string Shown(float v)
        {
            if (Format != null)
            {
                try
                {
                    return Format(v);
                }
                catch (Exception e)
                {
                    Plugin.Fail("HudOption " + Id, e);
                }
            }

            // Whole steps, or unstepped ranges 10 or wider, show integers; for example, step 0
            // over 0..100 shows 42.7 as 43, and over 0..1 shows 0.456 as 0.46.
            return Step >= 1f || (Step == 0f && Max - Min >= 10f)
                ? Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture)
                : v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>The choices' names; empty where there are none.</summary>
        public string[] Names()
        {
            if (Choices == null)
            {
                return new string[0];
            }

            try
            {
                return Choices() ?? new string[0];
            }
            catch (Exception e)
            {
                Plugin.Fail("HudOption " + Id, e);
                return new string[0];
            }
        }

        /// <summary>Its label text, or the id.</summary>
        public string Title()
        {
            if (Label == null)
            {
                return Id;
            }

            try
            {
                return Label() ?? Id;
            }
            catch (Exception e)
            {
                Plugin.Fail("HudOption " + Id, e);
                return Id;
            }
        }

        private static bool Safe(Func<bool> f)
        {
            try
            {
                return f();
            }
            catch (Exception e)
            {
                Plugin.Fail("HudOption", e);
                // A throwing predicate leaves the row usable rather than locking it.
                return true;
            }
        }

        private string Fallback()
        {
            switch (Kind)
            {
                case HudOptionKind.Toggle:
                    return "false";
                case HudOptionKind.Choice:
                    return "0";
                case HudOptionKind.Slider:
                    return Min.ToString("R", CultureInfo.InvariantCulture);
                default:
                    return "";
            }
        }

        private void Load(string v)
        {
            _value = v;
            switch (Kind)
            {
                case HudOptionKind.Toggle:
                    _bool = v == "true";
                    break;
                case HudOptionKind.Choice:
                    _index = int.Parse(v, CultureInfo.InvariantCulture);
                    break;
                case HudOptionKind.Slider:
                    _number = float.Parse(v, CultureInfo.InvariantCulture);
                    break;
                case HudOptionKind.Color:
                    // An empty value means the colour has none of its own and reads DefaultColor.
                    _ownColor = v.Length > 0 && TryHex(v, out _color);
                    break;
            }
        }

        internal string Normalize(string raw, out bool ok)
        {
            ok = false;
            if (raw == null)
            {
                return null;
            }

            raw = raw.Trim();
            switch (Kind)
            {
                case HudOptionKind.Toggle:
                    bool b;
                    if (!bool.TryParse(raw, out b))
                    {
                        return null;
                    }

                    ok = true;
                    return b ? "true" : "false";
                case HudOptionKind.Choice:
                    int i;
                    // Only non-negative indices pass; an index above the number of choices is not
                    // checked here, since Choices may change.
                    if (!int.TryParse(raw, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out i) || i < 0)
                    {
                        return null;
                    }

                    ok = true;
                    return i.ToString(CultureInfo.InvariantCulture);
                case HudOptionKind.Slider:
                    float f;
                    if (!float.TryParse(raw, NumberStyles.Float,
                            CultureInfo.InvariantCulture, out f) ||
                        float.IsNaN(f) || float.IsInfinity(f))
                    {
                        return null;
                    }

                    if (Step > 0f)
                    {
                        // Snaps to the grid counted from Min, then clamps; for example, Min 0,
                        // Step 0.25, input 0.6 gives 0.5.
                        f = Min + (float)Math.Round((f - Min) / Step) * Step;
                    }

                    f = Mathf.Clamp(f, Min, Max);
                    ok = true;
                    return f.ToString("R", CultureInfo.InvariantCulture);
                case HudOptionKind.Color:
                    if (raw.Length == 0)
                    {
                        ok = true;
                        return "";
                    }

                    Color c;
                    if (!TryHex(raw, out c))
                    {
                        return null;
                    }

                    ok = true;
                    return Hex(c);
                default:
                    ok = true;
                    // Overlong text is cut to MaxText characters instead of being refused, so a
                    // text Set only fails when nothing changes.
                    return raw.Length <= MaxText
                        ? raw
                        : raw.Substring(0, MaxText);
            }
        }

        public static string Hex(Color c)
        {
            int r = Byte(c.r);
            int g = Byte(c.g);
            int b = Byte(c.b);
            int a = Byte(c.a);
            // Alpha is written only when not opaque, so opaque colours take six digits and TryHex
            // reads them back as alpha 255.
            return a == 255
                ? "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2")
                : "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2")
                    + a.ToString("X2");
        }

        public static bool TryHex(string s, out Color c)
        {
            c = default(Color);
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }

            // The '#' is optional; six or eight hex digits must follow, and eight carry the alpha
            // last.
            int at = s[0] == '#' ? 1 : 0;
            int n = s.Length - at;
            if (n != 6 && n != 8)
            {
                return false;
            }

            int[] v = { 0, 0, 0, 255 };
            for (int i = 0; i < n / 2; i++)
            {
                int h = Digit(s[at + i * 2]);
                int l = Digit(s[at + i * 2 + 1]);
                if (h < 0 || l < 0)
                {
                    return false;
                }

                v[i] = h * 16 + l;
            }

            c = new Color(v[0] / 255f, v[1] / 255f, v[2] / 255f, v[3] / 255f);
            return true;
        }

        private static int Byte(float v)
        {
            // Clamped first so out-of-range channels still give two hex digits; for example, 0.5
            // becomes 128.
            return (int)Math.Round(Mathf.Clamp01(v) * 255f);
        }

        private static int Digit(char ch)
        {
            if (ch >= '0' && ch <= '9')
            {
                return ch - '0';
            }

            if (ch >= 'a' && ch <= 'f')
            {
                return ch - 'a' + 10;
            }

            if (ch >= 'A' && ch <= 'F')
            {
                return ch - 'A' + 10;
            }

            return -1;
        }
    }

    /// <summary>
    /// A skin the HUD may be drawn with.
    /// </summary>
    public sealed class HudSkin
    {
        /// <summary>Its key; required.</summary>
        public string Id
        {
            get;
        }

        /// <summary>Its display name; the id where null.</summary>
        public Func<string> Title
        {
            get;
            set;
        }

        /// <summary>A preview image, or null.</summary>
        public Sprite Preview
        {
            get;
            set;
        }

        internal HudSkin(string id, Func<string> title, Sprite preview)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("id is required", "id");
            }

            Id = id;
            Title = title;
            Preview = preview;
        }

        /// <summary>Its display name, or the id.</summary>
        public string Name()
        {
            if (Title == null)
            {
                return Id;
            }

            try
            {
                return Title() ?? Id;
            }
            catch (Exception e)
            {
                Plugin.Fail("HudSkin " + Id, e);
                return Id;
            }
        }
    }
}
