using NOAHBSIntegServerDBCore;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Xml;

namespace NoahWebIntegration
{
  class NOAHBSIntegValidation
  {
    // <summary>
    // this is the data to be validated
    // </summary>
    private string _Data;

    public string Data
    {
      get { return _Data; }
      set { _Data = value; }
    }

    // <summary>
    // this is the user requesting the validation
    // </summary>
    private string _BsUser = string.Empty;

    public string BsUser
    {
      set { _BsUser = value; }
    }

    // <summary>
    // Default constructor for NOAHBSIntegValidation
    // </summary>
    public NOAHBSIntegValidation()
    {
    }

    // <summary>
    // This method is used to check if the patient id is got from noah
    // </summary>
    // <returns>
    // validation result for bs patient id if NOAH
    // </returns>
    public bool ValidateBSPatientID()
    {
      LogWrapper.LogAsDevDebugFormatted("NOAHBSIntegValidation.ValidateBSPatientID", "Enter:");

      bool validationResult = false;
      XmlDocument xmlDoc = new XmlDocument();
      xmlDoc.XmlResolver = null;
      XmlNamespaceManager nameSpace = new XmlNamespaceManager(xmlDoc.NameTable);
      xmlDoc.LoadXml(_Data);
      nameSpace.AddNamespace("pt", "http://www.privevex.com/PatientExport/PatientExport");
      nameSpace.AddNamespace("aud", "http://www.privevex.com/Measurement/Audiogram");
      foreach (XmlNode xmlNode in xmlDoc.ChildNodes)
      {
        if (xmlNode.Name == "NOAHDataExchange")
        {
          foreach (XmlNode innerNode in xmlNode.ChildNodes)
          {
            XmlNode node = innerNode.SelectSingleNode("//pt:Patients", nameSpace);
            if (node != null)
            {
              foreach (XmlNode patientNode in node.SelectNodes("//pt:Patient", nameSpace))
              {
                string backEndSystemPatientId = GetElementData(patientNode, "pt:BackEndSystemPatientId", nameSpace);
                if (backEndSystemPatientId == string.Empty)
                  return false;
                if (backEndSystemPatientId.Length > 4)
                {
                  string prefix = backEndSystemPatientId.Substring(0, 4);
                  if ("NOAH" == prefix.ToUpper(CultureInfo.InvariantCulture))
                  {
                    LogWrapper.LogAsDevDebugFormatted("NOAHBSIntegValidation.ValidateBSPatientID", "prefix=Noah validate fail");
                    return false;
                  }
                }
                validationResult = true;
              }
              return validationResult;
            }
          }
        }
      }
      return validationResult;
    }

    // <summary>
    // This method is used to validate the import data
    // </summary>
    // <returns>
    // webintegration landscape validation
    // </returns>
    public bool ValidateXML(ref string result)
    {
      try
      {
        result = _BsUser;
        return WebEngine.Instance.ValidateImportData(Data, ref result);
      }
      catch (Exception e)
      {
        Trace.WriteLine(e);
      }
      return false;
    }

    // <summary>
    // Get Xml element data from node
    // </summary>
    // <returns>
    // Bs patient id
    // </returns>
    private string GetElementData(XmlNode objNode, string ElementName, XmlNamespaceManager nameSpace)
    {
      try
      {
        XmlNode xmlObjNode;
        if ((xmlObjNode = objNode.SelectSingleNode(ElementName, nameSpace)) != null)
        {
          return xmlObjNode.InnerText;
        }
      }
      catch (Exception)
      {
        throw;
      }
      return string.Empty;
    }
  }
}
