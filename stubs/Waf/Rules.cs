// Stand-in for the product's web framework (WAF), a host program to be had nowhere: the base classes
// of the business rules the host calls, their answers, and the page localisation hook.
using System.Xml;

namespace WAFdbComponents
{
    public enum CanDisplayEnum { Yes, No }
    public enum CanReadEnum { Yes, No }
    public enum CanCreateEnum { Yes, No }
    public enum CanWriteEnum { cwContinue, cwError, Handled }
    public enum CanDisplaySearchEnum { CanDisplaySearch, CantDisplaySearch }
    public enum CanExecuteEnum { Continue, AccessDenied, DoCancel }

    /// <summary>
    /// Rules of a form; each answer lets the host go on unless a derived class says otherwise.
    /// </summary>
    public class BusinessRulesBase
    {
        public virtual CanDisplayEnum CanDisplay(ref dbRecord Record)
        {
            return CanDisplayEnum.Yes;
        }

        public virtual CanReadEnum CanRead(ref dbRecord Record)
        {
            return CanReadEnum.Yes;
        }

        public virtual CanCreateEnum CanCreate(ref dbRecord Record)
        {
            return CanCreateEnum.Yes;
        }

        public virtual CanWriteEnum CanWrite(ref dbRecord Record, ref bool IsNew)
        {
            return CanWriteEnum.cwContinue;
        }

        public virtual bool IsValid(ref dbRecord Record, bool FieldsAreValid)
        {
            return FieldsAreValid;
        }

        public virtual void WriteComplete(ref dbRecord Record, bool IsNew, bool IsWritten)
        {
        }
    }

    /// <summary>
    /// Rules of a search; each answer lets the host go on unless a derived class says otherwise.
    /// </summary>
    public class SearchRulesBase
    {
        public virtual CanDisplaySearchEnum CanDisplaySearch(ref dbFind Find)
        {
            return CanDisplaySearchEnum.CanDisplaySearch;
        }

        public virtual CanExecuteEnum CanExecute(ref dbFind Find)
        {
            return CanExecuteEnum.Continue;
        }

        public virtual bool IsValid(ref dbFind Find, bool FieldsAreValid)
        {
            return FieldsAreValid;
        }
    }

    /// <summary>
    /// Localises the host's page XML and strings.
    /// </summary>
    public interface IResourceModifier
    {
        XmlDocument Apply(XmlDocument xmlDocument, string language);
        void Apply(XmlNode xml, srvProfile profile);
        void Apply(XmlNodeList xml, srvProfile profile);
        string LocalizeString(string text, string resourceId = null, srvProfile profile = null);
    }
}
