/*
 * Forwards theme lookups for sprites, icons, fonts, colours and pixels-per-unit to whichever
 * provider the shared Slot reports as current, passing owner names and priorities through to it.
 * Each lookup reads Providers.Current once and returns a neutral default (null, 0 or false) when
 * none is set. It also catches provider exceptions and reports them through Plugin.Fail with the
 * owner's name. Register and Unregister compare the current provider before and after the change
 * to decide whether Refresh raises Changed.
 */
using System;
using TMPro;
using UnityEngine;

namespace TalmeVik.API
{
   /// <summary>Colour, font and sprite sets, taken from one provider at a time.</summary>
   public static class Themes
   {
      public static bool HasProvider => Providers.Current != null;
      public static string Owner => Providers.Owner;

      /// <summary>Fires when the winning provider changes or registers again.</summary>
      public static event Action Changed;

      public static void Register( string owner, ThemeProvider provider, int priority = 0 )
      {
         // Captured before Set so the comparison below can tell whether the winner changed.
         ThemeProvider before = Providers.Current;
         Providers.Set( owner, provider, priority );

         // Refreshes when the winner changed, or when the provider just registered is the winner,
         // as on re-registering the current one; registering a provider that does not become
         // current fires no event.
         if( !ReferenceEquals( before, Providers.Current ) || ReferenceEquals( provider, Providers.Current ) )
         {
            Refresh();
         }
      }

      /// <summary>Removes a provider; listeners hear of it if the current one changed.</summary>
      public static bool Unregister( string owner )
      {
         ThemeProvider before = Providers.Current;

         if( !Providers.Remove( owner ) )
         {
            return false;
         }

         // Removing a provider that was not current leaves the winner unchanged, so no event
         // fires.
         if( !ReferenceEquals( before, Providers.Current ) )
         {
            Refresh();
         }

         return true;
      }

      /// <summary>Tells every listener that the look may have changed.</summary>
      public static void Refresh()
      {
         // Local copy so the null check and the invocation walk use the same delegate list.
         Action changed = Changed;

         if( changed == null )
         {
            return;
         }

         // Each listener runs separately, so one that throws is reported and the rest still run.
         foreach( Delegate listener in changed.GetInvocationList() )
         {
            try
            {
               ( ( Action )listener )();
            }
            catch( Exception error )
            {
               Plugin.Fail( "Themes.Changed", error );
            }
         }
      }

      private static readonly Slot<ThemeProvider> Providers = new Slot<ThemeProvider>();

      public static float PixelsPerUnit
      {
         get
         {
            ThemeProvider provider      = Providers.Current;

            // No provider yields 0, the same value returned when the provider's getter throws.
            if( provider == null )
            {
               return 0f;
            }

            try
            {
               return provider.PixelsPerUnit;
            }
            catch( Exception error )
            {
               Plugin.Fail( "ThemeProvider " + Providers.Owner, error );
               return 0f;
            }
         }
      }

      public static Sprite Sprite( ThemePart part )
      {
         ThemeProvider provider      = Providers.Current;

         if( provider == null )
         {
            return null;
         }

         try
         {
            return provider.Sprite( part );
         }
         catch( Exception error )
         {
            Plugin.Fail( "ThemeProvider " + Providers.Owner, error );
            return null;
         }
      }

      public static Sprite Icon( string name )
      {
         ThemeProvider provider      = Providers.Current;

         // A null or empty name returns null without consulting the provider.
         if( provider == null || string.IsNullOrEmpty( name ) )
         {
            return null;
         }

         try
         {
            return provider.Icon( name );
         }
         catch( Exception error )
         {
            Plugin.Fail( "ThemeProvider " + Providers.Owner, error );
            return null;
         }
      }

      public static TMP_FontAsset Font( ThemeFont font )
      {
         ThemeProvider provider      = Providers.Current;

         if( provider == null )
         {
            return null;
         }

         try
         {
            return provider.Font( font );
         }
         catch( Exception error )
         {
            Plugin.Fail( "ThemeProvider " + Providers.Owner, error );
            return null;
         }
      }

      /// <summary>False if there is no provider or it yields no colour - the caller then falls back on its own.</summary>
      public static bool TryColor( ThemeColor color, out Color value )
      {
         // Assigned first so the out value is defined, as transparent black, on the no-provider
         // return.
         value                       = new Color( 0f, 0f, 0f, 0f );
         ThemeProvider provider      = Providers.Current;

         if( provider == null )
         {
            return false;
         }

         try
         {
            return provider.TryColor( color, out value );
         }
         catch( Exception error )
         {
            Plugin.Fail( "ThemeProvider " + Providers.Owner, error );
            return false;
         }
      }
   }
}
