/*
 * Hosts a WCF service from a single object and takes its service settings from a separate config
 * file instead of the application configuration. ServiceHost calls ApplyConfiguration while it
 * initializes its description. The override looks for the file named by Utility.WSIConfigFile,
 * finds the service element whose name equals this host's configuration name and loads that
 * element.
 */
namespace NoahWebIntegration
{
  using log4net;
  using System;
  using System.Configuration;
  using System.IO;
  using System.Reflection;
  using System.ServiceModel;
  using System.ServiceModel.Configuration;

  [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single, InstanceContextMode = InstanceContextMode.Single, ReleaseServiceInstanceOnTransactionComplete = true)]
  public class NoahServiceHost : ServiceHost
  {

    /// <summary>
    /// Default ctor
    /// </summary>
    public NoahServiceHost() : base() { }

    /// <summary>
    /// Parameterized ctor
    /// </summary>
    /// <param name="singletonInstance"></param>
    /// <param name="baseAddresses"></param>
    public NoahServiceHost(object singletonInstance, params Uri[] baseAddresses)
        : base(singletonInstance, baseAddresses)
    {
    }
    
    /// <summary>
    /// Read only accessor to the singleton ServiceHost instance
    /// </summary>
    public object Instance { get { return this.SingletonInstance; } }

    /// <summary>
    /// Overrides the built-in Configuration and instead
    /// configures from a custom .config file
    /// </summary>
    protected override void ApplyConfiguration()
    {
      Assembly asm = Assembly.GetExecutingAssembly();

      string wsiConfigFilename = Utility.WSIConfigFile;
      LogWrapper.LogAsDevDebugFormatted("NoahServiceHost.ApplyConfiguration", "Use file {0} for configuring transmitter if exist", wsiConfigFilename);

      // When the file does not exist, the method returns without loading any service element and
      // without calling the base implementation.
      if (File.Exists(wsiConfigFilename))
      {
        LogWrapper.LogAsDevDebugFormatted("NoahServiceHost.ApplyConfiguration", "File exist {0}, used to configure transmitter", wsiConfigFilename);
        ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
        configFile.ExeConfigFilename =
                    String.IsNullOrEmpty(wsiConfigFilename)
                        ? AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
                        : wsiConfigFilename;
        Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFile,
                                                                               ConfigurationUserLevel.None);
        // Config auslesen und Service-Elemente ermitteln
        ServiceModelSectionGroup serviceModel = ServiceModelSectionGroup.GetSectionGroup(config);
        if (serviceModel != null)
        {
          foreach (ServiceElement element in serviceModel.Services.Services)
          {
            LogWrapper.LogAsDevDebugFormatted("NoahServiceHost.ApplyConfiguration", "Service element name: {0} this desc: {1}", element.Name, this.Description.ConfigurationName);
            // Only the first element whose name matches ConfigurationName is loaded; the method
            // returns right after loading it.
            if (element.Name == this.Description.ConfigurationName)
            {
              LogWrapper.LogAsDevDebugFormatted("NoahServiceHost.ApplyConfiguration", "Attempt to load config settings: {0}", this.Description.ConfigurationName);
              LoadConfigurationSection(element);
              return;
            }
          }
        }
        // Reached when the file exists but has no service model section or no matching service
        // element.
        throw new ArgumentException("NoahServiceHost.ApplyConfiguration: ServiceElement doesn't exist");
      }
    }
  }
}
