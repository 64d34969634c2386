/*
 * Runs a remotable object that serves inbox rows to callers and prunes them daily. The constructor
 * starts two timers and subscribes to the shared Dispatcher. The daily timer reads a stored day
 * count, finds inbox rows older than that cutoff and deletes them. Each public query or update
 * method creates a new database layer, stores it in a shared field, calls one operation on it and
 * logs entry and exit. InitializeLifetimeService keeps the remoted instance from expiring.
 */
using log4net;
using NOAHBSIntegServerDBCore;
using System;
using System.Text;
using System.Timers;

namespace NoahWebIntegration
{
  // <summary>
  // NOAHBSIntegmain class to control the communication
  // with link programs
  // </summary>
  public class NOAHBSIntegMain : MarshalByRefObject
  {
    /// <summary>
    /// Each public query method replaces this with a new instance, so it holds only the layer of
    /// the most recent call.
    /// </summary>
    private NoahBSIntegServerDblayer databaseLayer;
    private Timer m_Timer = null;
    private Timer m_CleanUpTimer = null;

    // <summary>
    // constructor for NOAHBSIntegMain
    // </summary>
    public NOAHBSIntegMain()
    {
      try
      {
        LogWrapper.LogAsDevInfo("NOAHBSIntegMain()");
        // Create a timer with a five second interval.
        m_Timer = new Timer(5000);
        m_Timer.Elapsed += new ElapsedEventHandler(this.DoPingEvent);
        m_Timer.Enabled = true;

        // 86,400,000 ms is 24 hours, so cleanup first runs one day after construction and then
        // once a day.
        m_CleanUpTimer = new Timer(86400000);
        m_CleanUpTimer.Elapsed += new ElapsedEventHandler(this.DoCleanUp);
        m_CleanUpTimer.Enabled = true;

        // Any failure here, including a Dispatcher that could not be built, is only logged. The
        // object is still constructed, possibly with its timers running but without this
        // subscription.
        DMSingleton.Instance.m_Dispatcher.OnPatientUpdate += new delPatientUpdate(this.OnPatientUpdate);
      }
      catch (Exception e)
      {
        LogWrapper.LogAsDevError(e);
      }
    }

    /// <summary>
    /// Switching the timer off and on again restarts its interval from the current moment.
    /// </summary>
    private void DoPingEvent(object sender, ElapsedEventArgs e)
    {
      m_Timer.Enabled = false;
      m_Timer.Enabled = true;
    }

    public void DoCleanUp(object sender, ElapsedEventArgs e)
    {
      // The timer stays disabled while cleanup runs, so a slow run is not re-entered by the next
      // tick. The finally block turns it back on at every exit, including the early returns.
      m_CleanUpTimer.Enabled = false;

      try
      {
        LogWrapper.LogAsDevInfo("NoahBSWebService Cleanup");

        string strReturnPeriodTime = "";
        byte[] ucVal;
        ucVal = NoahBSIntegServerDblayer.GetPreference(4);
        if (ucVal != null)
        {
          UTF8Encoding enc = new UTF8Encoding();
          strReturnPeriodTime = enc.GetString(ucVal);
        }
        else
        {
          // With no stored preference nothing is deleted; the finally block still re-enables the
          // timer.
          return;
        }
        DateTime returnPeriodTime = System.DateTime.Now;
        // The preference bytes are read as UTF-8 text holding a whole number of days. For example,
        // "30" gives a cutoff 30 days before now. Non-numeric text throws and is logged by the
        // catch below.
        System.TimeSpan DateTimeSpan = new System.TimeSpan(Convert.ToInt32(strReturnPeriodTime), 0, 0, 0);
        returnPeriodTime = returnPeriodTime - DateTimeSpan;
        QueryDeleteInboxData(returnPeriodTime);

      }
      catch (Exception ex)
      {
        LogWrapper.LogAsDevError(ex);
        return;
      }
      finally
      {
        m_CleanUpTimer.Enabled = true;
      }
    }

    private void QueryDeleteInboxData(DateTime dateTime)
    {
      // Rows whose LMOD is before the cutoff are selected; the cutoff is handed to GetINBOXData
      // together with this @p0 condition.
      string condition = "LMOD < @p0";
      string[] source, description;
      int[] category, rowIds;
      DateTime[] logTime;
      bool[] triggerFlags;
      string[] user;

      NoahBSIntegServerDblayer noahBSIntegServerDblayer = new NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer();
      noahBSIntegServerDblayer.GetINBOXData(condition, out source, out category, out logTime, out triggerFlags, out description, out rowIds, out user, dateTime);

      // Rows are deleted one at a time by id. Only rowIds is taken from the query results; the
      // other out arrays are not read.
      foreach (int id in rowIds)
        noahBSIntegServerDblayer.DeleteFromIFInbox(id);
    }

    public void init()
    {
    }

    /// <summary>
    /// Returning null gives the remoted object an unlimited lease, so it is not collected while
    /// clients still hold proxies.
    /// </summary>
    public override object InitializeLifetimeService()
    {
      return null;
    }

    /// <summary>
    /// Exceptions from the database layer reach the caller without being logged here; only entry
    /// and exit are logged.
    /// </summary>
    public int GetPatientsForImportforUser(string userId, out int[] rowIds, out string[] data)
    {
      int retVal = 0;

      try
      {
        LogWrapper.LogAsDevDebugFormatted("NOAHBSIntegMain.GetPatientsForImportforUser", "UserID {0} Enter", userId);
        databaseLayer = new NoahBSIntegServerDblayer();
        retVal = databaseLayer.GetInboxBlob(userId, out rowIds, out data);
      }
      finally
      {
        LogWrapper.LogAsDevDebugFormatted("NOAHBSIntegMain.GetPatientsForImportforUser", "Leave");
      }
      return retVal;
    }

    public int GetPatientsForImportforAllUsers(out int[] rowIds, out string[] data)
    {
      int retVal = 0;

      try
      {
        LogWrapper.LogAsDevDebugFormatted("NOAHBSIntegMain.GetPatientsForImportforAllUsers", "Enter");
        databaseLayer = new NoahBSIntegServerDblayer();
        retVal = databaseLayer.GetAllInboxBlob(out rowIds, out data);
      }
      catch (Exception e)
      {
        LogWrapper.LogAsDevError(e);
        throw;
      }
      finally
      {
        LogWrapper.LogAsDevDebugFormatted("NOAHBSIntegMain.GetPatientsForImportforAllUsers", "Leave");
      }

      return retVal;
    }

    public void UpdateTriggerFlag(int rowId, string status, bool flag)
    {
      try
      {
        LogWrapper.LogAsDevDebugFormatted("NOAHBSIntegMain.UpdateTriggerFlag", "RowID {0} flag {1} Enter", rowId, flag);
        databaseLayer = new NoahBSIntegServerDblayer();
        databaseLayer.UpdateTriggerFlagIFInbox(rowId, flag);
        // After the flag is updated, an inbox log entry with code 0 records the caller's status
        // text against the same row id.
        NoahBSIntegServerDblayer.PutINBOXLogData(System.DateTime.Now, 0, status, rowId, "", "", null, "", "");
      }
      catch (Exception e)
      {
        LogWrapper.LogAsDevError(e);
        throw;
      }
      finally
      {
        LogWrapper.LogAsDevDebugFormatted("NOAHBSIntegMain.UpdateTriggerFlag", "Leave");
      }
    }

    public void GetPatientsUpdates(out string noahPatientGuid, out string businessSystemId)
    {
      noahPatientGuid = null;
      businessSystemId = null;
    }

    public int GetLmod(int rowId, out string dateTime)
    {
      dateTime = null;
      DateTime dt = System.DateTime.Now;

      try
      {
        LogWrapper.LogAsDevDebugFormatted("NOAHBSIntegMain.GetLmod", "Enter");

        databaseLayer = new NoahBSIntegServerDblayer();
        // dt starts as the current time but is overwritten by the out argument. It is then
        // formatted with the current culture's default DateTime format.
        databaseLayer.GetLmodInBox(rowId, out dt);
        dateTime = dt.ToString();
      }
      catch (Exception e)
      {
        LogWrapper.LogAsDevError(e);
        throw;
      }
      finally
      {
        LogWrapper.LogAsDevDebugFormatted("NOAHBSIntegMain.GetLmod", "Leave");
      }
      // The return value is 0 whenever no exception is thrown; the timestamp comes back only
      // through dateTime.
      return 0;
    }

    public int Test()
    {
      try
      {
        databaseLayer = new NoahBSIntegServerDblayer();
      }
      catch (Exception)
      {
        throw;
      }
      return 27;
    }

    public int SendEvent()
    {
      return 0;
    }

    public byte[] GetNoahBsPreference(int id)
    {
      try
      {
        return NoahBSIntegServerDblayer.GetPreference(id);
      }
      catch (Exception e)
      {
        LogWrapper.LogAsDevError(e);
        throw;
      }
    }

    public int IsAlive()
    {
      return 1;
    }

    private int OnPatientUpdate(string NoahGuid, string BusinessSystemID)
    {
      return 0;
    }

    internal void Notify(int type)
    {
    }
  }
}
