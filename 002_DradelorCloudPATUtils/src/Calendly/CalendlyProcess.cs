/*
 * Imports upcoming Calendly events as appointments. PullNewEvents fetches the events through
 * CalendlyApi and cancels the stored appointment for each event whose status is canceled. It skips
 * events already stored under their uuid as ExternalId. For each remaining event it fetches the
 * invitees and, when TryCreateAppointmentFromEvent succeeds, inserts the appointment. Problems are
 * emailed to admins through ErrorReportingHelper: an API failure stops the whole run, a lookup
 * failure skips only that event, and any exception is caught and reported rather than thrown.
 */
using Dradelor.CloudPAT.Utils.Calendly.Models;
using Dradelor.CloudPAT.Utils.Helpers;
using Dradelor.CloudPAT.Utils.ObjectActions;
using Dradelor.CloudPAT.Utils.Utils;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using Dradelor.CloudPAT.Utils.Models;

namespace Dradelor.CloudPAT.Utils.Calendly
{
    public class CalendlyProcess
    {
        private readonly string connectionString = ConfigurationManager.AppSettings["connectionString"];

        private const string EmailSubject = "Calendly Process Error";

        /// <summary>
        /// Matched by exact, case-sensitive equality against each invitee's question text, so a
        /// reworded question no longer matches.
        /// </summary>
        private const string QuestionForPatientId = "PatientID (appears in the sleep report)";

        public void PullNewEvents()
        {
            try
            {
                var api = new CalendlyApi(connectionString);

                if (!api.GetUserEvents(out var userEvents))
                {
                    new ErrorReportingHelper(connectionString).SendEmailToAdmins(EmailSubject, $"Error in Calendly.GetUserEvents: {api.LastError?.payload?.message}");
                    return;
                }

                foreach (var ev in userEvents)
                {
                    // Exact comparison with the lowercase text canceled; any other status,
                    // including null, goes down the create path.
                    if (ev.status == "canceled") // Event has been cancelled
                        AppointmentActions.CancelAppointmentByExternalId(connectionString, ev.uuid);
                    else
                    {
                        // This lookup makes repeated runs over the same time window insert each
                        // event only once.
                        if (AppointmentActions.GetAppointmentByExternalId(connectionString, ev.uuid) != null)
                            continue; // Event has already been created

                        // Get invitees for event
                        if (!api.GetEventInvitees(ev.uuid, out var eventInvitees))
                        {
                            new ErrorReportingHelper(connectionString).SendEmailToAdmins(EmailSubject, $"Error in Calendly.GetEventInvitees: {api.LastError?.payload?.message}");
                            // Returning here abandons the remaining events of this run, not just
                            // the current one.
                            return;
                        }

                        // Get first invitee with the patient ID question
                        if (TryCreateAppointmentFromEvent(ev, eventInvitees, out var appointment))
                            AppointmentActions.InsertNewAppointment(connectionString, appointment);
                    }
                }
            }
            catch (Exception ex)
            {
                new ErrorReportingHelper(connectionString).WriteExceptionToTraceAndEmailAdmins(ex, EmailSubject, out var _);
            }
        }

        private bool TryCreateAppointmentFromEvent(UserEvent ev, System.Collections.Generic.List<EventInvitee> invitees, out Appointment appointment)
        {
            appointment = null;

            // Takes the first invitee whose question list contains the patient ID question;
            // invitees with a null list are skipped by the null-conditional.
            var invitee = invitees.FirstOrDefault(i => i.questions_and_answers?.FirstOrDefault(q => q.question == QuestionForPatientId) != null);

            if (invitee == null)
            {
                new ErrorReportingHelper(connectionString).SendEmailToAdmins(EmailSubject, EventDetailsForEmail($"Could not find invitee with question matching '{QuestionForPatientId}'", ev));
                return false;
            }

            // The login found by the invitee's email becomes creator, last modifier and physician
            // of the appointment.
            var login = LoginActions.GetLoginByAppointmentEmail(connectionString, invitee.email);
            if (!login.HasValue)
            {
                new ErrorReportingHelper(connectionString).SendEmailToAdmins(EmailSubject, EventDetailsForEmail($"Could not find user whose email matches the invitee with question matching '{QuestionForPatientId}'", ev));
                return false;
            }

            // First cannot throw here, because the invitee was chosen for having this question.
            var patientIdAnswer = invitee.questions_and_answers.First(q => q.question == QuestionForPatientId).answer;
            if (patientIdAnswer == null)
            {
                new ErrorReportingHelper(connectionString).SendEmailToAdmins(EmailSubject, EventDetailsForEmail($"No response was provided for question matching '{QuestionForPatientId}'", ev));
                return false;
            }

            // The answer is trimmed for the lookup, but the untrimmed answer appears, HTML-encoded,
            // in the error email.
            var patient = AppointmentActions.GetPatientByAppointmentTypeName(connectionString, ev.event_type.name, patientIdAnswer.Trim());
            if (patient == null)
            {
                new ErrorReportingHelper(connectionString).SendEmailToAdmins(EmailSubject, EventDetailsForEmail($"Could not find patient for Patient ID '{System.Net.WebUtility.HtmlEncode(patientIdAnswer)}' in office using appointment '{ev.event_type.name}'", ev));
                return false;
            }

            // Status and PatientStatus are fixed values, and both the creation and modification
            // dates take the event's created_at rather than the current time.
            appointment = new Appointment
            {
                Patient = patient.GetValueOrDefault(),
                StartDate = ev.start_time,
                EndDate = ev.end_time,
                Type = ev.event_type.name,
                Status = "Booked",
                PatientStatus = "Accepted",
                CreatedBy = login.GetValueOrDefault(),
                CreateDate = ev.created_at,
                LastModifiedBy = login.GetValueOrDefault(),
                LastModifiedDate = ev.created_at,
                Physician = login,
                ExternalId = ev.uuid
            };

            return true;
        }

        /// <summary>
        /// Builds the HTML email body: the message, the event type name and the start time in the u
        /// format (yyyy-MM-dd HH:mm:ssZ), separated by br tags.
        /// </summary>
        private string EventDetailsForEmail(string message, UserEvent ev)
        {
            return message + "<br/>" +
                   "Event: " + ev.event_type.name + "<br/>" +
                   $"Start Time: {ev.start_time:u}";
        }
    }
}
