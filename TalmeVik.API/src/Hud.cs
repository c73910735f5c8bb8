using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;

namespace TalmeVik.API
{
    /// <summary>
    /// One panel on the right-hand rail.
    /// </summary>
    public sealed class HudElement
    {
        public string Owner { get; }
        public string Id { get; }
        public string Key => Owner + "/" + Id;
        public string Title { get; set; }
        public RectTransform Rect { get; }
        /// <summary>
        /// False once the Unity object behind Rect is destroyed, because Unity's != treats a
        /// destroyed object as null.
        /// </summary>
        public bool Alive => Rect != null;

        public bool Busy { get; set; }

        public bool Placed { get; set; }

        /// <summary>
        /// Every option this element offers, in the order added.
        /// </summary>
        public IReadOnlyList<HudOption> Options => _options;

        public IReadOnlyList<HudSkin> Skins => _skins;

        public int Revision { get; private set; }

        public event Action<HudElement> StyleChanged;
        public event Action<HudElement> SkinChanged;

        public HudStyle Style { get; } = new HudStyle();

        public event Action<HudOption> OptionChanged;
        private void Forward(HudOption o)
        {
            var h = OptionChanged;
            if (h == null) return;

            try { h(o); }
            catch (Exception e) { Plugin.Fail("HudElement " + Key + " OptionChanged", e); }
        }

        /// <summary>
        /// How this element presents itself. Setting a new value counts as a change.
        /// </summary>
        public HudLooks Looks
        {
            get => _looks;
            set
            {
                // Reference or operator equality decides; setting an equal value does not bump
                // Revision.
                if (_looks == value) return;
                _looks = value;
                Touch();
            }
        }

        private HudLooks _looks;

        internal HudElement(string owner, string id, string title, RectTransform rect)
        {
            Owner = owner; Id = id; Title = title; Rect = rect;
        }

        // ---------------------------------------------------------- options

        /// <summary>Labels are functions so they can follow a language change. The string
        /// overloads localize a label that holds a '$' key each time it is read.</summary>
        public HudOption AddToggle(string id, Func<string> label, bool value = false)
            => Put(new HudOption(id, HudOptionKind.Toggle, label,
                value ? "true" : "false", 0f, 1f, 0f, default));

        public HudOption AddToggle(string id, string label, bool value = false)
            => AddToggle(id, Text(label), value);

        public HudOption AddChoice(string id, Func<string> label, Func<string[]> choices, int value = 0)
            => Put(new HudOption(id, HudOptionKind.Choice, label,
                value.ToString(CultureInfo.InvariantCulture), 0f, 1f, 0f, default) { Choices = choices });

        public HudOption AddChoice(string id, string label, params string[] choices)
        {
            // Names resolve when the choice is drawn, not now: a choice added
            // from a translation key has to follow a language change without
            // being added again.
            var names = new Func<string>[choices.Length];
            for (int i = 0; i < names.Length; i++) names[i] = Text(choices[i]);

            return AddChoice(id, Text(label), () =>
            {
                var s = new string[names.Length];
                for (int i = 0; i < s.Length; i++) s[i] = names[i]();
                return s;
            });
        }

        public HudOption AddSlider(string id, Func<string> label, float min, float max, float step, float value,
            Func<float, string> format = null)
            => Put(new HudOption(id, HudOptionKind.Slider, label,
                value.ToString("R", CultureInfo.InvariantCulture), min, max, step, default) { Format = format });

        public HudOption AddSlider(string id, string label, float min, float max, float step, float value,
            Func<float, string> format = null)
            => AddSlider(id, Text(label), min, max, step, value, format);

        public HudOption AddColor(string id, Func<string> label, Color value)
            => Put(new HudOption(id, HudOptionKind.Color, label, "", 0f, 1f, 0f, value));

        public HudOption AddColor(string id, string label, Color value)
            => AddColor(id, Text(label), value);

        public HudOption AddText(string id, Func<string> label, string value = "")
            => Put(new HudOption(id, HudOptionKind.Text, label, value ?? "", 0f, 1f, 0f, default));

        public HudOption AddText(string id, string label, string value = "")
            => AddText(id, Text(label), value);

        private readonly List<HudOption> _options = new List<HudOption>(4);

        public HudOption Option(string id)
        {
            for (int i = 0; i < _options.Count; i++)
                if (_options[i].Id == id) return _options[i];
            return null;
        }

        /// <summary>
        /// Withdraws one option by id. The option stops forwarding its changes.
        /// </summary>
        public bool RemoveOption(string id)
        {
            for (int i = 0; i < _options.Count; i++)
            {
                if (_options[i].Id != id) continue;
                // Clearing Owner cuts the option off from Forward, so later changes to a kept
                // reference reach no listener.
                _options[i].Owner = null;
                _options.RemoveAt(i);
                Touch();
                return true;
            }
            return false;
        }

        // ----------------------------------------------------------- skins

        /// <summary>
        /// A provider's custom skins the player picks from. None at all is as normal
        /// as having some, so this starts empty.
        /// </summary>
        private readonly List<HudSkin> _skins = new List<HudSkin>(2);
        private string _skin = "";

        /// <summary>
        /// The current skin's id, or the first skin's when none was ever picked, or ""
        /// when none exist. Never null, so a caller compares rather than guards.
        /// </summary>
        public string Skin
        {
            get
            {
                // An explicit pick wins even if that skin is later replaced with the same id; with
                // no pick and no skins this is "".
                if (_skin.Length > 0 || _skins.Count == 0) return _skin;
                return _skins[0].Id;
            }
        }

        /// <summary>The skin `Skin` names, or null when the element has none.</summary>
        public HudSkin CurrentSkin
        {
            get
            {
                string id = Skin;
                for (int i = 0; i < _skins.Count; i++)
                    if (_skins[i].Id == id) return _skins[i];
                return null;
            }
        }

        public HudSkin AddSkin(string id, Func<string> title, Sprite preview = null)
        {
            var s = new HudSkin(id, title, preview);

            for (int i = 0; i < _skins.Count; i++)
                if (_skins[i].Id == id) { _skins[i] = s; Touch(); return s; }

            _skins.Add(s);
            Touch();
            return s;
        }

        public HudSkin AddSkin(string id, string title, Sprite preview = null)
            => AddSkin(id, Text(title), preview);

        /// <summary>
        /// Picks a skin by id. An unknown id is refused. A skin never picked is the
        /// first one added. Returns whether the current skin changed.
        /// </summary>
        public bool SetSkin(string id)
        {
            if (id == null) id = "";

            // "" is always selectable: it falls back to the first skin.
            if (id.Length > 0)
            {
                bool known = false;
                // Stops at the first match.
                for (int i = 0; !known && i < _skins.Count; i++) known = _skins[i].Id == id;
                if (!known) return false;
            }

            string before = Skin;
            _skin = id;
            // Compares the effective skin, so picking "" while the first skin is already showing
            // raises nothing.
            if (Skin == before) return false;

            Raise(SkinChanged, "SkinChanged");
            return true;
        }

        /// <summary>
        /// Raises StyleChanged so listeners restyle the element.
        /// </summary>
        public void Restyle() => Raise(StyleChanged, "StyleChanged");

        private void Raise(Action<HudElement> a, string what)
        {
            if (a == null) return;
            // A throwing listener is reported, not rethrown, so the caller's change still stands.
            try { a(this); }
            catch (Exception e) { Plugin.Fail("HudElement " + Key + " " + what, e); }
        }

        /// <summary>A label without a '$' key is returned as it is; one with a key is
        /// localized each time it is read.</summary>
        private static Func<string> Text(string s)
        {
            if (s == null) return null;
            // Strings without '$' skip the localizer on every read.
            if (s.IndexOf('$') < 0) return () => s;
            return () => Localized(s);
        }

        private static string Localized(string s)
        {
            var l = Localization.instance;
            return l == null ? s : l.Localize(s);
        }

        private HudOption Put(HudOption o)
        {
            // Forward is attached before the duplicate check, so the option replacing an old one
            // already forwards its changes.
            o.Owner = Forward;

            for (int i = 0; i < _options.Count; i++)
                if (_options[i].Id == o.Id) { _options[i].Owner = null; _options[i] = o; Touch(); return o; }

            _options.Add(o);
            Touch();
            return o;
        }

        private void Touch()
        {
            // Revision and the HudElements notice always move together.
            Revision++;
            HudElements.Touch(this);
        }
    }

    /// <summary>
    /// Implemented by a mod that draws its own interface for the HUD elements.
    /// </summary>
    public abstract class HudProvider
    {
        /// <summary>The element exists.</summary>
        public abstract void Added(HudElement element);

        public virtual void Removed(HudElement element) { }

        /// <summary>An option held by the element changed value. Re-read it.</summary>
        public virtual void Updated(HudElement element) { }
    }
}
