using QuaroMex.Lib.State;

namespace PelneTia.Lib.Overlay
{
  public class OverlayPolicy
  {
    /// <summary>
    /// An enabled technician mode overrides the elevation mode. Unlisted modes fall back to the
    /// enum member name.
    /// </summary>
    public static string ResolvePrimaryModeText(bool technicianModeEnabled, ELEVATION_MODE elevationMode)
    {
      if (technicianModeEnabled)
      {
        return "Technician";
      }

      if (elevationMode == ELEVATION_MODE.AUDIT)
      {
        return "Audit";
      }

      if (elevationMode == ELEVATION_MODE.POLICY)
      {
        return "Policy";
      }

      if (elevationMode == ELEVATION_MODE.LIVE)
      {
        return "Live";
      }

      if (elevationMode == ELEVATION_MODE.TECHNICIAN_BYPASS)
      {
        return "Technician Bypass";
      }

      var modeText = elevationMode.ToString();
      return modeText;
    }
  }
}
