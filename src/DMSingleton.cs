/*
 * Holds one process-wide Dispatcher behind a lazily created instance. Instance creates it under a
 * lock on first access, and a failed construction leaves no instance, so the next access tries
 * again.
 */
namespace NoahWebIntegration
{
  public class DMSingleton
  {
    private static volatile DMSingleton instance;
    public Dispatcher m_Dispatcher;

    public static DMSingleton Instance
    {
      get
      {
        lock (typeof(DMSingleton))
        {
          if (instance == null)
          {
            try
            {
              instance = new DMSingleton();
            }
            catch
            {
              instance = null;
              throw;
            }
          }
        }
        return instance;
      }
    }

    private DMSingleton()
    {
      try
      {
        m_Dispatcher = new Dispatcher();
      }
      catch
      {
        m_Dispatcher = null;
        throw;
      }
    }
  }
}
