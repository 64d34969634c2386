using System.CodeDom.Compiler;
using System.Diagnostics;
using System.ServiceModel;

namespace NoahWebIntegration.NoahBusinessSystemSide
{
    /// <summary>
    /// Class NoahBusinessIntegrationWebOtherSideInterfaceClient.
    /// </summary>
    /// <seealso cref="System.ServiceModel.ClientBase{INoahBusinessIntegrationWebOtherSideInterface}" />
    /// <seealso cref="INoahBusinessIntegrationWebOtherSideInterface" />
	[DebuggerStepThrough()]
	[GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
	public class NoahBusinessIntegrationWebOtherSideInterfaceClient : ClientBase<INoahBusinessIntegrationWebOtherSideInterface>, INoahBusinessIntegrationWebOtherSideInterface
	{
		public NoahBusinessIntegrationWebOtherSideInterfaceClient()
		{
		}
		
		public NoahBusinessIntegrationWebOtherSideInterfaceClient(string endpointConfigurationName) : 
				base(endpointConfigurationName)
		{
		}
		
		public NoahBusinessIntegrationWebOtherSideInterfaceClient(string endpointConfigurationName, string remoteAddress) : 
				base(endpointConfigurationName, remoteAddress)
		{
		}
		
		public NoahBusinessIntegrationWebOtherSideInterfaceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
				base(endpointConfigurationName, remoteAddress)
		{
		}
		
		public NoahBusinessIntegrationWebOtherSideInterfaceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
				base(binding, remoteAddress)
		{
		}

        /// <summary>
        /// Function. This function will be called to send data (like an action string) to the 
        /// back-end system.
        /// </summary>
        /// <param name="NoahLocation">Noah location.</param>
        /// <param name="NoahUser">Noah user.</param>
        /// <param name="BusinessSystemUser">Business system user.</param>
        /// <param name="MessageID">Message ID.</param>
        /// <param name="data">Data.</param>
        public void DataFromNoah(string NoahLocation, string NoahUser, string BusinessSystemUser, int MessageID, string data)
		{
			base.Channel.DataFromNoah(NoahLocation, NoahUser, BusinessSystemUser, MessageID, data);
		}
	} // Class NoahBusinessIntegrationWebOtherSideInterfaceClient
} // Namespace NoahWebIntegration.NoahBusinessSystemSide
