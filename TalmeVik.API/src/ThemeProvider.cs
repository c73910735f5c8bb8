using TMPro;
using UnityEngine;

namespace TalmeVik.API
{
    /// <summary>
    /// The sprites, fonts, icons and colours the UI mod's windows are drawn with. Every
    /// member has a default that keeps what the window would use.
    /// </summary>
    public abstract class ThemeProvider
    {
        /// <summary>Pixels per unit of the theme's sprites. 0 keeps what the window asks for.</summary>
        public virtual float PixelsPerUnit
        {
            get { return 0f; }
        }

        public virtual Sprite Sprite(ThemePart part)
        {
            return null;
        }

        public virtual TMP_FontAsset Font(ThemeFont font)
        {
            return null;
        }

        /// <summary>
        /// An icon by its name. Null keeps the default one.
        /// </summary>
        public virtual Sprite Icon(string name)
        {
            return null;
        }

        /// <summary>
        /// False means the theme gives no colour and the window keeps its own; value is only
        /// meaningful when true.
        /// </summary>
        public virtual bool TryColor(ThemeColor color, out Color value)
        {
            value = default(Color);
            return false;
        }
    }
}
