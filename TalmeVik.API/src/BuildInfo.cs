/*
 * Holds compile-time constants that identify this build of the API.
 */
namespace TalmeVik.API
{
   internal static class BuildInfo
   {
      public const string Channel  = "release";
      public const string Version  = "1.2.0";
      public const int    Number   = 0;
      public const string Time     = "2026-10-20 23:54 UTC";
      public const string Id       = "25e4b69c";
   }
}
