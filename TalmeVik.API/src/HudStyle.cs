using UnityEngine;

namespace TalmeVik.API
{
    /// <summary>
    /// What a HUD looks like, as numbers and colours rather than any particular image.
    /// </summary>
    public sealed class HudStyle
    {
        /// <summary>Whether <see cref="Panel"/> is its own colour rather than the game's.</summary>
        public bool HasPanel
        {
            get;
            set;
        }

        /// <summary>Whether <see cref="Accent"/> is its own colour rather than the game's.</summary>
        public bool HasAccent
        {
            get;
            set;
        }

        /// <summary>The panel colour, read where <see cref="HasPanel"/>.</summary>
        public Color Panel
        {
            get;
            set;
        } = Color.white;

        /// <summary>The accent colour, read where <see cref="HasAccent"/>.</summary>
        public Color Accent
        {
            get;
            set;
        } = Color.white;

        /// <summary>
        /// A multiplier on a panel's alpha.
        /// </summary>
        public float Background
        {
            get;
            set;
        } = 1f;

        /// <summary>The text's scale.</summary>
        public float TextScale
        {
            get;
            set;
        } = 1f;

        /// <summary>
        /// The whole HUD's scale.
        /// </summary>
        public float Scale
        {
            get;
            set;
        } = 1f;

        /// <summary>How much of a panel's alpha is taken away, 0 for none.</summary>
        public float Transparency
        {
            get;
            set;
        }

        /// <summary>Panel where <see cref="HasPanel"/>, else what the caller decided the game's own was.</summary>
        public Color PanelOr(Color fallback)
        {
            // The fallback is used only when HasPanel is off; Panel's own value is ignored until
            // then.
            return HasPanel ? Panel : fallback;
        }

        /// <summary>Accent where <see cref="HasAccent"/>, else what the caller decided the game's own was.</summary>
        public Color AccentOr(Color fallback)
        {
            return HasAccent ? Accent : fallback;
        }

        /// <summary>A panel's alpha after <see cref="Background"/> and <see cref="Transparency"/>.</summary>
        public float PanelAlpha(float alpha)
        {
            // For example, alpha 0.8 with Background 0.5 and Transparency 0.25 gives 0.3. Nothing
            // clamps the result, so out-of-range settings can give one outside 0-1.
            return alpha * Background * (1f - Transparency);
        }
    }
}
