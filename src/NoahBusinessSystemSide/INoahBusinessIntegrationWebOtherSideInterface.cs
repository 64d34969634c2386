using System.CodeDom.Compiler;
using System.ServiceModel;

namespace NoahWebIntegration.NoahBusinessSystemSide
{
    /// <summary>
    /// Interface INoahBusinessIntegrationWebOtherSideInterface.
    /// </summary>
	[ServiceContract(Namespace="http://privevex.org", ConfigurationName="NoahBusinessSystemSide.INoahBusinessIntegrationWebOtherSideInterface")]
	[GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
	public interface INoahBusinessIntegrationWebOtherSideInterface
	{
        /// <summary>
        /// Function. This function will be called to send data (like an action string) to the 
        /// back-end system.
        /// </summary>
        /// <param name="NoahLocation">Noah location.</param>
        /// <param name="NoahUser">Noah user.</param>
        /// <param name="BusinessSystemUser">Business system user.</param>
        /// <param name="MessageID">Message ID.</param>
        /// <param name="data">Data.</param>
        [OperationContract(Action = "http://privevex.org/INoahBusinessIntegrationWebOtherSideInterface/DataFromNoah", ReplyAction = "http://privevex.org/INoahBusinessIntegrationWebOtherSideInterface/DataFromNoahRes" +
            "ponse")]
		void DataFromNoah(string NoahLocation, string NoahUser, string BusinessSystemUser, int MessageID, string data);
	} // Interface INoahBusinessIntegrationWebOtherSideInterface
} // Namespace NoahWebIntegration.NoahBusinessSystemSide
