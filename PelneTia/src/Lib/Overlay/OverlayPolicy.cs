/*
 * Maps technician mode and elevation mode to the overlay's mode label. Technician mode takes
 * priority over any elevation mode, the four named modes get fixed text, and any other mode falls
 * back to its enum name.
 */
using static QuaroMex.Lib.State;

namespace PelneTia.Lib.Overlay
{
  public class OverlayPolicy
  {
    public static string ResolvePrimaryModeText(bool technicianModeEnabled, ELEVATION_MODE elevationMode)
    {
      if (technicianModeEnabled)
      {
        return "Technician";
      }

      if (elevationMode == ELEVATION_MODE.Audit)
      {
        return "Audit";
      }

      if (elevationMode == ELEVATION_MODE.Policy)
      {
        return "Policy";
      }

      if (elevationMode == ELEVATION_MODE.Live)
      {
        return "Live";
      }

      if (elevationMode == ELEVATION_MODE.TechnicianBypass)
      {
        return "Technician Bypass";
      }

      return elevationMode.ToString();
    }
  }
}
