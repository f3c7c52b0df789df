/*
 * Fills a Patient record from an XML file at the path held by the base loader. Load parses the
 * whole file, then reads each value by tag name through the document's extension helpers and
 * assigns it to the matching Data property. Scalars come through the string, date, double and bool
 * readers, and HistoryDisease and Medication come through the array reader.
 */
using Dradelor.CloudPAT.Utils.Models;
using Dradelor.CloudPAT.Utils.Utils;
using System.Xml;

namespace Dradelor.CloudPAT.Utils.Wp.Files
{
    public class PatientXml : FileLoaders.FileLoader<Patient>
    {
        public PatientXml(string path)
            : base(path)
        {
        }

        public override void Load()
        {
            XmlDocument doc = new XmlDocument();
            // There is no try block here, so a missing file or malformed XML throws straight out
            // of Load and leaves Data unchanged.
            doc.Load(path);
            
            Data.ID = doc.GetTagStringOrNull("ID");
            Data.UniquePatientIdentification = doc.GetTagStringOrNull("UniquePatientIdentification");
            Data.FirstName = doc.GetTagStringOrNull("FirstName");
            Data.LastName = doc.GetTagStringOrNull("LastName");
            Data.Sex = doc.GetTagStringOrNull("Sex");
            // The month/day/year pattern is passed to the date reader, so 03/07/1980 is read as
            // March 7, not July 3.
            Data.BirthDay = doc.GetTagDateTimeOrNull("BirthDay", "MM/dd/yyyy");
            Data.Weight = doc.GetTagDoubleOrNull("Weight", false);
            Data.Height = doc.GetTagDoubleOrNull("Height", false);
            Data.NeckSize = doc.GetTagDoubleOrNull("NeckSize", false);
            Data.EpworthScore = doc.GetTagDoubleOrNull("EpworthScore", false);
            Data.HomePhone = doc.GetTagStringOrNull("HomePhone");
            Data.WorkPhone = doc.GetTagStringOrNull("WorkPhone");
            Data.MobilePhone = doc.GetTagStringOrNull("MobilePhone");
            Data.Pager = doc.GetTagStringOrNull("Pager");
            Data.Email = doc.GetTagStringOrNull("Email");
            Data.Street = doc.GetTagStringOrNull("Street");
            Data.City = doc.GetTagStringOrNull("City");
            Data.ZipCode = doc.GetTagStringOrNull("ZipCode");
            Data.State = doc.GetTagStringOrNull("State");
            Data.Country = doc.GetTagStringOrNull("Country");
            // These are the only two fields read through the array helper rather than a
            // single-value one.
            Data.HistoryDisease = doc.GetTagStringArray("HistoryDisease");
            Data.Medication = doc.GetTagStringArray("Medication");
            Data.Pacemaker = doc.GetTagBoolOrNull("Pacemaker");
            Data.PatientIDOnly = doc.GetTagBoolOrNull("PatientIDOnly");
            Data.SetRealPatientID = doc.GetTagBoolOrNull("SetRealPatientID");
            Data.Comments = doc.GetTagStringOrNull("Comments");
            Data.Coverage = doc.GetTagStringOrNull("Coverage");
        }
    }
}
