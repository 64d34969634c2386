/*
 * Implements the web-facing service that accepts patient imports, patient updates and
 * configuration data, and passes them on as events to subscribers. ImportPatients validates the
 * data, stores it as a UTF-8 inbox row and writes log entries. It then raises PatientDataImported
 * with the new row id. PatientUpdate and ImportConfigurationSettings raise the same event with a
 * different WebInputEnum. Query, halt, cancel, resend and status calls are forwarded to their own
 * events and return a fixed fallback when none is attached. GetImageOfData renders audiogram data
 * by loading an external assembly into a temporary application domain on a dedicated STA thread.
 */
using log4net;
using log4net.Config;
using NOAHBSIntegServerDBCore;
using System;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Threading;

namespace NoahWebIntegration
{
  /// <summary>
  /// With a single instance context, every service call runs on this one object, so the event
  /// subscriptions and the noahBSIntegServerDblayer field are shared by all callers.
  /// </summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
  public class NOAHBSWeb : INoahBusinessIntegrationWebInterface  // NOAH Wireless Service to send and receive general data 
  {
    // <summary>
    //NOAHBSIntegServerDblayer variable will be used
    //to handle the database layer methods to fetch
    //database settings and also to import the patient
    // data.
    // </summary>
    private NoahBSIntegServerDblayer noahBSIntegServerDblayer;

    /// <summary>
    /// Each of these events backs one public service method, which forwards its arguments to the
    /// subscriber and returns the subscriber's result.
    /// </summary>
    public delegate string delBesQuery(string businesssystemuser, string data);
    public delegate void delHaltTransmitter(bool bHalt);
    public event delBesQuery doBesQuery;
    public event delHaltTransmitter doHaltTransmitter;

    public delegate bool delCancelJob(string jobid);
    public event delCancelJob doCancelJob;

    public delegate bool delResendJob(string jobid);
    public event delResendJob doResendJob;

    public delegate JobStatus[] delStatusJob(string jobid);
    public event delStatusJob doStatusJob;

    // <summary>
    //Declaration of the delegate for handling
    //of the patient update event.
    // </summary>
    public delegate void NewPatientDataReceived(object obj, PatientDataReceivedArg e);

    // <summary>
    //PatientDataImported is the event fired when new
    //patient data is received
    // </summary>
    public event NewPatientDataReceived PatientDataImported;

    /// <summary>
    /// Raises PatientDataImported with the old and new back-end ids and WebInputEnum.PatientUpdate.
    /// A handler exception is logged, written to the inbox log with code 103 and rethrown
    /// unchanged.
    /// </summary>
    public void PatientUpdate(string oldBackEndSystemPatientId, string backEndSystemPatientId)
    {
      try
      {
        LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.PatientUpdate", "Old {0}, New {1} Enter", oldBackEndSystemPatientId, backEndSystemPatientId);
        noahBSIntegServerDblayer = new NoahBSIntegServerDblayer();
        PatientDataReceivedArg patientDataReceivedArg = new PatientDataReceivedArg();
        patientDataReceivedArg.BesPid = backEndSystemPatientId;
        patientDataReceivedArg.OldBesPid = oldBackEndSystemPatientId;
        patientDataReceivedArg.WebInputEnum = WebInputEnum.PatientUpdate;
        OnPatientImport(new object(), patientDataReceivedArg);
      }
      catch (Exception e)
      {
        LogWrapper.LogAsDevFormatted(LogLevels.logERROR, "NOAHBSWeb.PatientUpdate", "Exception {0}", e);
        NoahBSIntegServerDblayer.PutINBOXLogData(System.DateTime.Now, 103,
"Data received could not be inserted, exception received", 0, oldBackEndSystemPatientId, backEndSystemPatientId, "", e.Message, backEndSystemPatientId);
        throw;
      }
      finally
      {
        LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.PatientUpdate", "Leave");
      }
    }

    /// <summary>
    /// Passes the configuration type and raw data through PatientDataImported as a
    /// ConfigurationImport. Nothing is validated or stored here, and exceptions are logged and
    /// rethrown.
    /// </summary>
    public void ImportConfigurationSettings(ConfigurationType cfgType, string data)
    {
      try
      {
        LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.ImportConfigurationSettings", "Enter");
        PatientDataReceivedArg patientDataReceivedArg = new PatientDataReceivedArg();
        patientDataReceivedArg.Data = data;
        patientDataReceivedArg.TypeOfConfiguration = cfgType;
        patientDataReceivedArg.WebInputEnum = WebInputEnum.ConfigurationImport;
        OnPatientImport(new object(), patientDataReceivedArg);
      }
      catch (Exception e)
      {
        LogWrapper.LogAsDevFormatted(LogLevels.logERROR, "Exception caught", "{0}", e);
        throw;
      }
      finally
      {
        LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.ImportConfigurationSettings", "Leave");
      }
    }

    /// <summary>
    /// Validation runs in two steps: the patient id check first, then the import-data check through
    /// WebEngine. Each failure writes its own log entry (101 or 100) and throws. The outer catch
    /// then adds a 103 entry and replaces any exception, including handler exceptions, with an
    /// ApplicationException.
    /// </summary>
    public void ImportPatients(string NoahLocation, string BusinessSystemUser, string data)
    {
      byte[] source = null;
      try
      {
        LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.ImportPatients", "Enter");
        int inboxId = -1;
        noahBSIntegServerDblayer = new NoahBSIntegServerDblayer();

        NOAHBSIntegValidation noahBSIntegValidation = new NOAHBSIntegValidation();
        noahBSIntegValidation.Data = data;
        noahBSIntegValidation.BsUser = BusinessSystemUser;
        //Validate the
        //BS patient id
        if (noahBSIntegValidation.ValidateBSPatientID())
        {
          string userMessage = string.Empty;
          // Validate the data
          if (!noahBSIntegValidation.ValidateXML(ref userMessage))
          {
            inboxId = NoahBSIntegServerDblayer.PutINBOXLogData
               (System.DateTime.Now, 100, "XML could not be validated", 0, "", "", data, userMessage, BusinessSystemUser);
            throw new ApplicationException("Invalid data received");
          }
        }
        else
        {
          inboxId = NoahBSIntegServerDblayer.PutINBOXLogData
            (DateTime.Now, 101, "Bs patient id could not be validated", 0, "", "", data, "", BusinessSystemUser);
          throw new ApplicationException("Bs patient id could not be validated");
        }
        // The row stores the exact text received as UTF-8 bytes. The returned row id ties the
        // following log entry and the event to that row.
        source = new UTF8Encoding().GetBytes(data);
        int rowID = noahBSIntegServerDblayer.PutINBOXData(BusinessSystemUser, 0, "Import", source);
        if (inboxId > -1)
          noahBSIntegServerDblayer.UpdateFkInboxId(inboxId, rowID);
        // The code 0 entry is written before subscribers are notified. If a handler then fails,
        // the row and this entry stay in place and the catch adds a 103 entry.
        NoahBSIntegServerDblayer.PutINBOXLogData(System.DateTime.Now, 0, "Row inserted", rowID, "", "", data, "", BusinessSystemUser);
        PatientDataReceivedArg patientDataReceivedArg = new PatientDataReceivedArg();
        patientDataReceivedArg.BusinessSystemUser = BusinessSystemUser;
        patientDataReceivedArg.Data = data;
        patientDataReceivedArg.NoahLocation = NoahLocation;
        patientDataReceivedArg.InboxId = rowID;
        patientDataReceivedArg.WebInputEnum = WebInputEnum.PatientImport;
        OnPatientImport(new object(), patientDataReceivedArg);
      }
      catch (Exception e)
      {
        NoahBSIntegServerDblayer.PutINBOXLogData(System.DateTime.Now, 103,
          "Data received could not be inserted, exception received", 0, "", "", data, e.Message, BusinessSystemUser);
        LogWrapper.LogAsDevFormatted(LogLevels.logERROR, "NOAHBSWeb.ImportPatients", "Exception {0}", e);
        throw new ApplicationException("Invalid data received");
      }
      finally
      {
        LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.ImportPatients", "Leave");
      }
    }

    public void OnPatientImport(object obj, PatientDataReceivedArg patientDataReceivedArg)
    {
      // With no subscriber the argument is silently dropped. Handlers run synchronously on the
      // calling thread, so their exceptions reach the service method that raised the event.
      if (PatientDataImported != null)
        PatientDataImported(obj, patientDataReceivedArg);
    }

    public string DoQuery(string businesssystemuser, string data)
    {
      LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.DoQuery", "");
      // Without a subscriber an empty string is returned instead of a query result.
      if (doBesQuery != null)
        return doBesQuery(businesssystemuser, data);

      return "";
    }

    public void HaltTransmitter(bool bHalt)
    {
      LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.HaltTransmitter", "HaltTransmitter={0} Called", bHalt);
      if (doHaltTransmitter != null)
        doHaltTransmitter(bHalt);
    }

    public bool CancelJob(string jobid)
    {
      LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.CancelJob", "CancelJob {0} Called", jobid);
      if (doCancelJob != null)
        return doCancelJob(jobid);

      return false;
    }

    public int RequestWSIConformanceLevel(int requestlevel)
    {
      LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.RequestWSIConformanceLevel", "requested={0} NoahWsiConformanceLevel max. = {1}", requestlevel, Utility.NoahWSIConformanceLevel);
      // The request is clamped to the supported maximum. With a maximum of 2, a request of 3
      // stores 2 and a request of 1 stores 1. The stored level is returned, so the caller learns
      // the level actually in effect.
      if (Utility.NoahWSIConformanceLevel < requestlevel)
        WebIntegrationSettings.WebConfigSettings.WSIConformanceLevel = Utility.NoahWSIConformanceLevel;
      else
        WebIntegrationSettings.WebConfigSettings.WSIConformanceLevel = requestlevel;

      WebIntegrationSettings.UpdateWebConfigSettings();

      return WebIntegrationSettings.WebConfigSettings.WSIConformanceLevel;
    }

    public bool Resend(string jobid)
    {
      // A null or blank job id is logged as All and passed to the subscriber unchanged; false is
      // returned when no subscriber is attached.
      LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.Resend", "{0} Called", string.IsNullOrWhiteSpace(jobid) ? "All" : jobid);
      if (doResendJob != null)
        return doResendJob(jobid);

      return false;
    }

    public JobStatus[] Status(string jobid)
    {
      LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.Status", "{0} Called", string.IsNullOrWhiteSpace(jobid) ? "All" : jobid);
      if (doStatusJob != null)
        return doStatusJob(jobid);

      // Callers get null, not an empty array, when no status handler is attached.
      return null;
    }

    private string GetImageCreatorAssemblyPath()
    {
      // The external image assembly is looked for in the same directory as this running assembly.
      return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }

    private string NullOrLength(string s)
    {
      // Only lengths are logged, so the base64 payload and the image type text stay out of the
      // log.
      return s == null ? "<null>" : s.Length.ToString();
    }

    /// <summary>
    /// Assembly file, type and static method that GetImageOfAudiogramData loads and invokes by
    /// reflection.
    /// </summary>
    const string Noah4PublicData2ImageAssemblyName = "NoahExternalComponents.dll";
    const string Noah4PublicData2ImageTypeName = "Privevex.Noah.ExternalComponents.CreateImageOfAudiogram";
    const string Noah4PublicData2ImageMethodName = "CreateAudiogramImage";

    public string GetImageOfData(int datatypecode, int dataformatcode, string publicdata, int height, int width, int dpi, string imagetype, int regioncode, int languagecode, Property[] additionalProperties)
    {
      LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.GetImageOfData", "");

      // Only datatypecode 1 is handled; any other code is logged and rejected with
      // ArgumentOutOfRangeException.
      if (datatypecode == 1)
      {
        LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.GetImageOfData", "datatypecode {0}, dataformatcode {1}, publicdata {2}, height {3}, width {4}, dpi {5}, imagetype {6}, regioncode {7}, languagecode {8}",
          datatypecode, dataformatcode, NullOrLength(publicdata), height, width, dpi, NullOrLength(imagetype), regioncode, languagecode);
        return GetImageOfAudiogramData(
          datatypecode,
          dataformatcode,
          publicdata,
          height,
          width,
          dpi,
          imagetype,
          regioncode,
          languagecode,
          additionalProperties);
      }

      string error = string.Format("DatatypeCode {0} not supported", datatypecode);
      LogWrapper.LogAsDevFormatted(LogLevels.logERROR, "NOAHBSWeb.GetImageOfData", "{0}", error);
      throw new ArgumentOutOfRangeException(error);
    }

    /// <summary>
    /// Deriving from MarshalByRefObject lets an instance created in the image domain be called from
    /// here through a proxy. The external assembly is therefore loaded into that domain, not the
    /// service's own. A null lease keeps the proxy valid for the whole call.
    /// </summary>
    private class Loader : MarshalByRefObject
    {
      private Assembly _assembly;

      public override object InitializeLifetimeService() { return null; }

      public void LoadAssembly(string path)
      {
        // The file is read only for its assembly identity, which is then loaded by name, so
        // resolution follows the loader domain's normal binding rules.
        _assembly = Assembly.Load(AssemblyName.GetAssemblyName(path));
      }

      public object ExecuteStaticMethod(string typeName, string methodName, params object[] parameters)
      {
        Type type = _assembly.GetType(typeName);
        // Only public static methods are considered. If the type or method is not found, the null
        // result causes an exception that the worker thread captures.
        MethodInfo methodInfo = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
        return methodInfo.Invoke(null, parameters);
      }
    }

    private string GetImageOfAudiogramData(int datatypecode, int dataformatcode, string publicdata, int height, int width, int dpi, string imagetype, int regioncode, int languagecode, Property[] additionalProperties)
    {
      LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.GetImageOfAudiogramData", "");

      // An empty directory or a missing file throws FileNotFoundException before any thread or
      // domain is created.
      var path = GetImageCreatorAssemblyPath();
      string assemblyfilename = string.Empty;
      if (!string.IsNullOrWhiteSpace(path))
        assemblyfilename = Path.Combine(path, Noah4PublicData2ImageAssemblyName);
      if (string.IsNullOrWhiteSpace(assemblyfilename) || !File.Exists(assemblyfilename))
      {
        LogWrapper.LogAsDevFormatted(LogLevels.logERROR, "NOAHBSWeb.GetImageOfData", "{0} assembly not found", assemblyfilename);
        throw new FileNotFoundException(string.Format("NOAHBSWeb.GetImageOfData: {0} assembly not found", assemblyfilename));
      }

      string imagestring = string.Empty;
      // Both variables are captured by the thread's lambda and read after Join; this is how the
      // result and any failure get back to the calling thread.
      Exception ExceptionFromThread = null;

      var thread = new Thread(
      (arg) =>
      {
        AppDomain domain = null;
        try
        {
          // Put all additional settings in the dictionary
          var propertyDictionary = new System.Collections.Generic.Dictionary<string, string>();
          if (additionalProperties != null)
          {
            // Properties are turned into a dictionary; when a name repeats, the later value
            // overwrites the earlier one.
            foreach (var property in additionalProperties)
            {
              if (!propertyDictionary.ContainsKey(property.Name))
                propertyDictionary.Add(property.Name, property.Value);
              else
                propertyDictionary[property.Name] = property.Value;
            }
          }

          // in order to work in a separate application domain, we implement the loader class which will
          // be working in a different domain space.
          LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.GetImageOfAudiogramData", "Creating separate Application domain");
          // A fresh domain for each call lets the external assembly be unloaded again once the
          // image is made.
          domain = AppDomain.CreateDomain("ImageCreatorAppDomain");
          Loader loader = (NOAHBSWeb.Loader)domain.CreateInstanceAndUnwrap(typeof(NOAHBSWeb.Loader).Assembly.FullName, typeof(NOAHBSWeb.Loader).FullName);
          loader.LoadAssembly(assemblyfilename);

          // Execute the method from the separate application domain.
          var parameters = new object[] { (short)datatypecode,
            (short)dataformatcode,
            string.IsNullOrWhiteSpace(publicdata) ? null : Convert.FromBase64String(publicdata),
            height,
            width,
            dpi,
            imagetype,
            regioncode,
            languagecode,
            propertyDictionary };
          // A result that is not a byte array leaves imagestring empty, so the caller receives an
          // empty string.
          byte[] imageBytes = loader.ExecuteStaticMethod(Noah4PublicData2ImageTypeName, Noah4PublicData2ImageMethodName, parameters) as byte[];
          if (imageBytes != null)
            imagestring = Convert.ToBase64String(imageBytes);

          // We have results, unload the domain
          AppDomain.Unload(domain);
          // Clearing domain after unloading keeps the finally block from unloading it a second
          // time. After any earlier failure, the finally block does the unload.
          domain = null;
          LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.GetImageOfAudiogramData", "Unloading Application domain");
        }
        catch (Exception e)
        {
          LogWrapper.LogAsDevError(e, "NOAHBSWeb.GetImageOfData:");
          ExceptionFromThread = e;
        }
        finally
        {
          if (domain != null)
            AppDomain.Unload(domain);
        }
      }
      );

      // The worker runs in a single-threaded apartment. Join blocks the service call until the
      // image is ready or has failed.
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      thread.Join();

      // An exception from the worker is rethrown here on the calling thread, so callers see it as
      // thrown by this method.
      if (ExceptionFromThread != null)
        throw ExceptionFromThread;

      LogWrapper.LogAsDevDebugFormatted("NOAHBSWeb.GetImageOfData", "Returns image string of length {0}",
        imagestring == null ? "null" : imagestring.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
      return imagestring;
    }
  }
}
