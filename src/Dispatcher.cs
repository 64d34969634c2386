/*
 * Forwards a patient update to the subscribed handler, returning that handler's result, or -1 if
 * none is attached.
 */
using log4net;

namespace NoahWebIntegration
{
  public class Dispatcher
  {
    public event delPatientUpdate OnPatientUpdate;

    public int PatientUpdate(string NoahGuid, string BusinessSystemID)
    {
      if (OnPatientUpdate != null)
        return OnPatientUpdate(NoahGuid, BusinessSystemID);

      return -1;
    }
  }
}
