/*
 * Prepares an appointment record for display by loading its comments and applying the IP-address
 * restriction, and saves a new comment after each write. For administrators it also appends the
 * record's Office value to the Patient field's choice URL.
 */
using CommonObjects;
using Dradelor.CloudPAT.Utils.IPAddress;
using Dradelor.CloudPAT.Utils.ObjectActions;
using Dradelor.CloudPAT.Utils.Utils;
using System;
using System.Web.UI;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Rules
{
    class AppointmentDetailsRules : BusinessRulesBase
    {
        public override CanDisplayEnum CanDisplay(ref dbRecord Record)
        {
            if (Record.Profile["ROLE_NAME"].ToLower() == "administrator")
            {
                // The office key is appended as raw text to whatever URL the field already holds.
                Record.Fields["Patient"].FK_ChoiceURL += Record.Fields["Office"].Value;
            }

            // Appointment Comments
            AppointmentActions.RetrieveComments(ref Record);

            StudyDataRestriction.RestrictStudyRecordByIPAddress(ref Record);
            

            return base.CanDisplay(ref Record);
        }

        public override void WriteComplete(ref dbRecord Record, bool IsNew, bool IsWritten)
        {
            // Appointment Comments
            AppointmentActions.AddComment(ref Record);

            // The comment is stored before the base write handling runs.
            base.WriteComplete(ref Record, IsNew, IsWritten);
        }
    }
}
