/*
 * Declares the enums the API uses to name dialog, gauge, HUD, notice and theme choices; HudLooks
 * alone is a bit-flag set whose values can be combined, while each of the others picks a single
 * value.
 */
using System;

namespace TalmeVik.API
{
   public enum DialogKind
   {
      Confirm,
      Message,
      Input,
      Choice,
   }

   public enum GaugeReadout
   {
      None,
      Value,
      ValueMax,
      Percent,
   }

   public enum GaugeShape
   {
      Bar,
      Column,
      Ring,
      Arc,
      Square,
   }

   /// <summary>
   /// Values are distinct powers of two, so several looks combine with bitwise OR.
   /// </summary>
   [Flags]
   public enum HudLooks
   {
      None         = 0,
      Panel        = 1,
      Accent       = 2,
      Background   = 4,
      Transparency = 8,
      TextSize     = 16,
      Caption      = 32,
      /// <summary>
      /// All equals 1+2+4+8+16+32 = 63, so it sets every flag declared above.
      /// </summary>
      All          = 63,
   }

   public enum HudOptionKind
   {
      Toggle,
      Choice,
      Slider,
      Color,
      Text,
   }

   public enum HudTab
   {
      Look,
      Content,
      Colors,
      Behavior,
   }

   public enum NoticeKind
   {
      TopLeft,
      Center,
      Unlock,
      Biome,
   }

   public enum ThemeColor
   {
      Text,
      Muted,
      Accent,
      Good,
      Bad,
      Warn,
      OnPrimary,
      Shade,
   }

   public enum ThemeFont
   {
      Body,
      Strong,
      Title,
   }

   public enum ThemePart
   {
      Window,
      Inner,
      Card,
      Button,
      ButtonHover,
      Primary,
      PrimaryHover,
      Field,
      FieldFocus,
      Row,
      RowHover,
      RowOn,
      Tab,
      TabHover,
      TabOn,
      Track,
      Chip,
      Separator,
   }
}
