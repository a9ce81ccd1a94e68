/*
 * Holds the request decoded from the program's Base64 JSON argument, used to record an approval
 * and relaunch an app.
 */
using QuaroMex.Entities;

namespace AECredentialInput
{
  public class ArgumentPayload
  {
    public string FilePath { get; set; }
    public string Arguments { get; set; }
    public string TriggerIdentifier { get; set; }
    public string ElevationTypeRaw { get; set; }
    public ELEVATION_TYPE ElevationType { get; set; }
    public string UserName { get; set; }
  }
}
