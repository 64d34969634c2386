/*
 * Serializes one patient's database record into an XML document held in memory and returns it as
 * bytes, while building a container through a blob writer. The constructor reserves the root
 * section at the start of the container and opens a patient directory XML document. Each
 * ExportPatient call fetches everything through the database callback, returns the record bytes
 * and appends a directory entry that repeats the patient's details with a record offset.
 * ExportUsers writes a users blob and records where it starts. NHA_Finalize must come last: it
 * closes the directory, writes it as a blob, rewrites the root section with the collected offsets
 * and closes the writer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;

namespace NoahWebIntegration
{
   /// <summary>
   /// Fixed binary header serialized through Marshal, so its four 64-bit fields are laid out in
   /// declaration order as 32 bytes in native byte order; reordering or adding fields changes the
   /// header layout.
   /// </summary>
   public struct RootxSection
    {
        public long MagicNumber;
        /// <summary>
        /// Writer position where the users blob begins, filled in by ExportUsers; it stays zero
        /// until then.
        /// </summary>
        public long UserOffset;
        /// <summary>
        /// Writer position of the patient directory blob, set by NHA_Finalize just before that blob
        /// is written.
        /// </summary>
        public long PatientDirectoryOffset;
        public long MicsOffset;
    }

   public class NHAX_Export:IDisposable
    {

       /// <summary>
       /// Held in memory and serialized twice: once with zero offsets by the constructor, and again
       /// by NHA_Finalize once the offsets are filled in.
       /// </summary>
       internal RootxSection rootsection;
       private IWebDatabaseCallback m_DatabaseCallback;
       /// <summary>
       /// User IDs met while streaming patients and actions; AddUser checks before adding, so the
       /// list holds no duplicates.
       /// </summary>
       internal List<int> UsedUsers=new List<int>();
       /// <summary>
       /// Receives the root section, the users blob and the directory blob; its Position is the
       /// source of every offset stored in the header.
       /// </summary>
       private BlobWriterBase writer; 
                                      
       /// <summary>
       /// Backing store for the directory document; it gathers one entry per exported patient until
       /// NHA_Finalize turns it into a blob.
       /// </summary>
       private MemoryStream m_patientdirectory=new MemoryStream();
       /// <summary>
       /// Left open across ExportPatient calls so the Patients element stays unclosed; it is null
       /// after NHA_Finalize or Dispose, so exporting after either fails.
       /// </summary>
       private NoahXmlWriter m_patientdirectorywriter;

       private void AddUser(int user)
       {
           // Contains is a linear scan, so each add costs time proportional to the number of
           // distinct users already seen.
           if(!UsedUsers.Contains(user)) UsedUsers.Add(user);
       }

       /// <summary>
       /// Returns an empty string instead of null when the user is missing or has no initials, so
       /// the attribute is always written.
       /// </summary>
       private string GetUserInitials(int userid)
       {
           var usr = m_DatabaseCallback.GetUser(userid);
           return usr != null && usr.Initials != null ? usr.Initials : "";
       }

       /// <summary>
       /// Writes the patient fields as attributes on whatever element the caller has just opened,
       /// so it must run right after WriteStartElement and before any child element. The full
       /// record and the directory entry both use it, which keeps their attribute sets identical;
       /// it also registers the patient's user in UsedUsers.
       /// </summary>
       private void StreamPatientInfo(NoahXmlWriter output,NoahSystemCS_SharedLib.Noah4Patient patient)
       {
           output.WriteAttributeString("PatientNo", patient.PatientNo);
           output.WriteAttributeString("ActivePatient", patient.ActivePatient.ToString());
           output.WriteAttributeString("PatientGUID", patient.PatientGUID.ToString());
           output.WriteAttributeString("CreateDate", patient.CreateDate, false);
           string userinitials = GetUserInitials(patient.UserID);
           output.WriteAttributeString("UserInitials", userinitials);
           AddUser(patient.UserID);
           output.WriteAttributeString("FirstName", patient.FirstName);
           output.WriteAttributeString("LastName", patient.LastName);
           output.WriteAttributeString("MiddleName", patient.MiddleName);
           output.WriteAttributeString("Gender", patient.Gender.ToString());
           output.WriteAttributeString("BirthDate", patient.BirthDate, false, false);
           output.WriteAttributeString("Salutation", patient.Salutation);
           output.WriteAttributeString("Title", patient.Title);
           output.WriteAttributeString("Address1", patient.Address1);
           output.WriteAttributeString("Address2", patient.Address2);
           output.WriteAttributeString("Address3", patient.Address3);
           output.WriteAttributeString("Province", patient.Province);
           output.WriteAttributeString("Zip", patient.Zip);
           output.WriteAttributeString("City", patient.City);
           output.WriteAttributeString("Country", patient.Country);
           output.WriteAttributeString("HomePhone", patient.HomePhone);
           output.WriteAttributeString("WorkPhone", patient.WorkPhone);
           output.WriteAttributeString("MobilePhone", patient.MobilePhone);
           output.WriteAttributeString("SSNumber", patient.SSNumber);
           output.WriteAttributeString("EMail", patient.EMail);
           output.WriteAttributeString("Insurance1", patient.Insurance1);
           output.WriteAttributeString("Insurance2", patient.Insurance2);
           output.WriteAttributeString("Referral", patient.Referral);
           output.WriteAttributeString("Physician", patient.Physician);          
           output.WriteAttributeString("Other1", patient.Other1);
           output.WriteAttributeString("Other2", patient.Other2);
           output.WriteAttributeString("BackEndSystemPatientId", patient.BackEndSystemPatientId);
       }

       /// <summary>
       /// Builds the full Patient document in stream, then adds a directory entry. Sections follow
       /// a fixed order: sessions with their actions, module setup data, comments, categories,
       /// extra data and identifications. A section whose query returns null is left out entirely.
       /// </summary>
       private void ExportPatient(int patientid, Stream stream, long offset)
       {   
           var patient = m_DatabaseCallback.GetNoah4Patient(patientid);
           // The record writer is scoped to this block, so the record is finished before the
           // directory entry below is written.
           using (NoahXmlWriter output = new NoahXmlWriter(stream))
           {
               output.WriteStartDocument();
               output.WriteStartElement("Patient");

               StreamPatientInfo(output, patient);
                            
               var sessions = m_DatabaseCallback.GetNoah4SessionsForPatient(patientid);
               // A null result leaves out the Sessions element; an empty collection still yields
               // an empty Sessions element.
               if (sessions != null)
               {
                   output.WriteStartElement("Sessions");
                   foreach (var session in sessions)
                   {
                       output.WriteStartElement("Session");
                       output.WriteAttributeString("CreateDate", session.CreateDate, false, false);
                       // Actions are fetched per session, so a patient with N sessions costs N
                       // extra database calls, plus one reference lookup per action.
                       var actions = m_DatabaseCallback.GetNoah4ActionsForSession(session.ID);
                       if (actions != null)
                       {
                           foreach (var action in actions)
                           {
                               output.WriteStartElement("Action");

                               output.WriteAttributeString("UniqueId",action.ID.ToString());
                               output.WriteAttributeString("UserInitials",GetUserInitials(action.UserID));            
                               AddUser(action.UserID);
                               output.WriteAttributeString("CreateDate", action.CreateDate, false);
                               output.WriteAttributeString("ModuleId",action.ModuleID.ToString());
                               output.WriteAttributeString("Description",action.Description);
                               output.WriteAttributeString("LastModifiedDate", action.LastModifiedDate, false);                            
                               output.WriteAttributeString("DataTypeCode",action.DataTypeCode.ToString());
                               output.WriteAttributeString("DataFmtCodeStd",action.DataFmtStd.ToString());
                               output.WriteAttributeString("DataFmtCodePriv",action.DataFmtExt.ToString());
                               output.WriteAttributeString("DevTypeCode",action.DeviceType.ToString());
                               output.WriteAttributeString("ActionGroup", action.ActionGroup, false);
                               output.WriteAttributeString("Hidden", action.Hidden);
                               output.WriteAttributeString("Removed", action.Removed);
                               output.WriteAttributeString("IsArchived", action.IsArchived);
                     
                               // Each blob becomes its own child element only when it is non-null;
                               // a zero-length blob still produces an empty element, unlike the
                               // comments below.
                               if (action.PublicBlob != null)
                               {                                  
                                   output.WriteStartElement("PublicData");
                                   output.WriteBase64(action.PublicBlob, 0, action.PublicBlob.Length);
                                   output.WriteEndElement();                                   
                               }
                               if (action.PrivateBlob!=null)
                               {                                  
                                   output.WriteStartElement("PrivateData");
                                   output.WriteBase64(action.PrivateBlob, 0, action.PrivateBlob.Length);
                                   output.WriteEndElement();                                   
                                  
                               }

                               // Each referenced ID is written as its own UniqueIDRef child after
                               // the data elements; the length check only skips an empty loop.
                               var refs=m_DatabaseCallback.GetActionRefsForAction(action.ID);
                               if(refs!=null && refs.Length>0)
                               {
                                   foreach(int iid in refs)
                                   {
                                       output.WriteElementString("UniqueIDRef",iid.ToString());
                                   }
                               }

                               // Closes Action; the blob and reference children must be written
                               // before this.
                               output.WriteEndElement();
                           }
                       }
                       output.WriteEndElement();
                   }
                   output.WriteEndElement();
               }

               var modulesetupdata = m_DatabaseCallback.GetPatientModuleSetupData(patientid);
               if (modulesetupdata != null)
               {
                   foreach (var data in modulesetupdata)
                   {
                       output.WriteStartElement("PatientModuleSetupData");
                       output.WriteAttributeString("ModuleId",data.ModuleID.ToString());
                       output.WriteBase64Element("SetupData",data.SetupData);
                       output.WriteEndElement();
                   }
               }

               var comments=m_DatabaseCallback.GetPatientComments(patientid);
               if(comments!=null)
               {
                   foreach(var comment in comments)
                   {
                       // Comments with null or empty content are skipped, so their Format is not
                       // exported either.
                       if (comment.Comment != null && comment.Comment.Length > 0)
                       {
                           output.WriteStartElement("PatientComments");
                           output.WriteAttributeString("Format", comment.Format.ToString());
                           output.WriteBase64Element("Comment", comment.Comment);
                           output.WriteEndElement();
                       }
                   }
               }
               var catreferences=m_DatabaseCallback.GetCategoryReferencesBypatientId(patientid);
               if (catreferences!=null)
               {
                   foreach (var catreference in catreferences)
                   {
                       // Each reference is resolved to its category, and a category with no Name
                       // is dropped.
                       var noahcategory = m_DatabaseCallback.GetCategoryByID(catreference.CategoryId);
                       if (noahcategory.Name != null)
                       {
                           output.WriteStartElement("PatientCategories");
                           output.WriteAttributeString("Name", noahcategory.Name);
                           output.WriteAttributeString("Color", noahcategory.Color);
                           output.WriteAttributeString("Order", noahcategory.Order.ToString());
                           output.WriteEndElement();
                       }
                   }
               }
              
               // The lookup object carries the patient and DataType 1 as the query; only a
               // non-empty result produces PatientData, and its DataType attribute is taken from
               // the result.
               var patientdata=new NoahSystemCS_SharedLib.Noah4PatientData();
               patientdata.PatientID = patientid;
               patientdata.DataType = 1;
               var rawdata=m_DatabaseCallback.GetPatientData(patientdata);
               if(rawdata!=null && rawdata.Data!=null && rawdata.Data.Length>0)
               {
                   output.WriteStartElement("PatientData");
                   output.WriteAttributeString("DataType",rawdata.DataType.ToString() );
                   output.WriteBase64Element("Data",rawdata.Data);
                   output.WriteEndElement();
               }

               var identification = m_DatabaseCallback.GetPatientIdentifications(patientid);
               if(identification!=null)
               {
                   foreach(var ident in identification)
                   {
                       output.WriteStartElement("PatientIdentification");
                       output.WriteAttributeString("ManufactureID",ident.ManufactureID.ToString() );
                       output.WriteAttributeString("IdentificationData",ident.IdentificationData);
                       output.WriteEndElement();
                   }
               }
        
               // Closes Patient; the writer is closed explicitly before the using block disposes
               // it.
               output.WriteEndElement();
               output.WriteEndDocument();
               output.Close();
           }

           // The directory entry is added only after the whole record has been written, so a
           // failure above leaves no entry for this patient. PatientRecordOffset records the
           // offset argument.
           m_patientdirectorywriter.WriteStartElement("Patient");
           StreamPatientInfo(m_patientdirectorywriter, patient);
           m_patientdirectorywriter.WriteAttributeString("PatientRecordOffset", offset.ToString());
           m_patientdirectorywriter.WriteEndElement();
       }

       private void ExportUsedUsers(Stream stream)
       {
           using (NoahXmlWriter output = new NoahXmlWriter(stream))
           {
           }
       }

       /// <summary>
       /// Resets Position to 0 before writing, so it belongs only at the start and as the last
       /// write before closing; anywhere else it would move later blobs to the front of the
       /// container.
       /// </summary>
       private void WriteRootSection()
       {
           writer.Position = 0;          
           writer.WriteBlob(Nha_utils.RawSerialize(rootsection), (uint)NHAxFileSections.ROOTSECTION,false);
       }
       
       public NHAX_Export(IWebDatabaseCallback dbcb)
       {
          
               m_DatabaseCallback = dbcb;
               rootsection.MagicNumber = NHAX_Import.MagicNumber;
               rootsection.PatientDirectoryOffset = 0;
               rootsection.UserOffset = 0;
               rootsection.MicsOffset = 0;
                         
               writer = new BlobWriterBase();
              
               m_patientdirectorywriter = new NoahXmlWriter(m_patientdirectory);
               m_patientdirectorywriter.WriteStartDocument();
               m_patientdirectorywriter.WriteStartElement("Patients");
      
               WriteRootSection();

       }
      
       /// <summary>
       /// Returns the patient's record as bytes instead of writing it into the container, yet still
       /// adds an entry to the shared directory. The offset passed along is always 0, so every
       /// directory entry records PatientRecordOffset 0. Errors are logged and rethrown with their
       /// original stack.
       /// </summary>
       public byte[] ExportPatient(Int32 patientid)
       {    
           long offset = 0;
           byte[] record = null;
           try
           {
               using (MemoryStream stream = new MemoryStream())
               {
                   ExportPatient(patientid, stream, offset);
                   record = stream.ToArray();
               }
           }
           catch (Exception ex)
           {
               log4net.l.log.Error("Exportpatient:", ex);
               throw;
           }
           
           return record;
       }

       /// <summary>
       /// Records the current writer position as UserOffset, writes the users document as a blob
       /// and returns that same position; call it before NHA_Finalize so the offset is saved in the
       /// final header.
       /// </summary>
       public long ExportUsers()
       {           
           long offset = 0;
           rootsection.UserOffset = writer.Position;
           using (MemoryStream stream = new MemoryStream())
           {
               ExportUsedUsers(stream);
               // Nothing is written between the two reads, so this equals UserOffset.
               offset = writer.Position;
               writer.WriteBlob(stream.ToArray(), (uint)NHAxFileSections.USERSECTION, true);
           }        
           return offset;
       }

       /// <summary>
       /// Run after all exports. The directory offset is taken before its blob is written, so it
       /// points at that blob's start.
       /// </summary>
       public void NHA_Finalize()
       {
           rootsection.PatientDirectoryOffset = writer.Position;           
           // Closing the directory writer ends the Patients element and the document before
           // m_patientdirectory is read below.
           if(m_patientdirectorywriter!=null)
               {
           m_patientdirectorywriter.WriteEndElement();
           m_patientdirectorywriter.WriteEndDocument();
           m_patientdirectorywriter.Close();
           m_patientdirectorywriter.Dispose();
           m_patientdirectorywriter=null;
               }
           
            writer.WriteBlob(m_patientdirectory.ToArray(), (uint)NHAxFileSections.PATIENTDIRECTORY, true);        
           // The header is rewritten last so it carries the UserOffset and PatientDirectoryOffset
           // gathered above.
           WriteRootSection();
           writer.Close();
       }

       private bool _disposed;

       /// <summary>
       /// Public implementation of Dispose pattern callable by consumers.
       /// </summary>
       public void Dispose()
       {     
           InternalDispose(true);     
       }

       /// <summary>
       /// Private implementation of Dispose pattern.
       /// </summary>
       /// <param name="disposing"></param>
       private void InternalDispose(bool disposing)
       {
           // Only the first call releases anything; later calls do nothing.
           if (!_disposed)
           {
               if (disposing)
               {
                   GC.SuppressFinalize(this);

                   if (m_patientdirectorywriter != null)
                   {
                       m_patientdirectorywriter.Dispose();
                       m_patientdirectorywriter = null;
                   }

                   if(writer!=null)
                   {
                       writer.Dispose();
                       writer = null;
                   }

                   if(m_patientdirectory!=null)
                   {
                       m_patientdirectory.Dispose();
                       m_patientdirectory = null;
                   }
                 
                   UsedUsers = null;
               }
           
               _disposed = true;
           }
       }

   }

 
    class Nha_utils
    {
        /// <summary>
        /// Copies the first Marshal.SizeOf(anytype) bytes into unmanaged memory and reads a
        /// structure from them. It returns null for null input or an array shorter than the
        /// structure, and ignores extra bytes; RootxSection needs at least 32 bytes.
        /// </summary>
        internal static object RawDeserialize(byte[] rawdatas, Type anytype)
        {
            int rawsize = Marshal.SizeOf(anytype);
            if (rawdatas == null || rawsize > rawdatas.Length)
                return null;
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            Marshal.Copy(rawdatas, 0, buffer, rawsize);
            object retobj = Marshal.PtrToStructure(buffer, anytype);
            Marshal.FreeHGlobal(buffer);
            return retobj;
        }
        /// <summary>
        /// Produces the structure's raw unmanaged bytes by marshalling it into a temporary
        /// unmanaged buffer and copying them back; for RootxSection the result is 32 bytes.
        /// </summary>
        internal static byte[] RawSerialize(object anything)
        {
            int rawSize = Marshal.SizeOf(anything);
            IntPtr buffer = Marshal.AllocHGlobal(rawSize);
            // Passing false frees no previous contents of the buffer, which fits a freshly
            // allocated block.
            Marshal.StructureToPtr(anything, buffer, false);
            byte[] rawDatas = new byte[rawSize];
            Marshal.Copy(buffer, rawDatas, 0, rawSize);
            Marshal.FreeHGlobal(buffer);
            return rawDatas;
        }

    }
}
