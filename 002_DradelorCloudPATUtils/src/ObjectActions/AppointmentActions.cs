/*
 * Writes and reads Appointment rows and their AppointmentComment rows by building T-SQL text and
 * running it through CommonDb. The methods that take a connection string catch every exception and
 * pass it to ErrorReportingHelper for tracing and admin email. They then return null or nothing,
 * so a caller sees a failure only as a missing result. AddComment and RetrieveComments instead
 * work on a dbRecord passed by ref. They read its Fields, Profile, PrimaryKeyValue and
 * ConnectionString, and write their outcome back into its fields or ErrorText. AddComment empties
 * the AddComment field once its insert succeeds, so a second call on the same record inserts
 * nothing.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using WAFdbComponents;
using CommonObjects;
using Dradelor.CloudPAT.Utils.Helpers;
using Dradelor.CloudPAT.Utils.Models;

using System.Data;

namespace Dradelor.CloudPAT.Utils.ObjectActions
{
    public static class AppointmentActions
    {
        /// <summary>
        /// Inserts one appointment. Errors are reported and swallowed, so the method returns
        /// normally whether or not a row was written.
        /// </summary>
        public static void InsertNewAppointment(string connectionString, Appointment appointment)
        {
            try
            {
				// Dates are written as quoted 'yyyy-MM-dd HH:mm:ss' literals, and a null StartDate,
				// EndDate or Physician becomes the bare word NULL. Patient, CreatedBy, LastModifiedBy
				// and Physician are integers, so they go in unquoted.
				var sql = @"INSERT INTO [Appointment]
           ([Patient],[StartDate],[EndDate],[Type],[Status],[PatientStatus]
           ,[CreatedBy],[CreateDate],[LastModifiedBy],[LastModifiedDate],[Physician],[ExternalId])
     VALUES (" + appointment.Patient +
@"           , " + (appointment.StartDate?.ToString("\\'yyyy-MM-dd HH:mm:ss\\'") ?? "NULL") +
		   @"           , " + (appointment.EndDate?.ToString("\\'yyyy-MM-dd HH:mm:ss\\'") ?? "NULL") +
@"           , " + CommonDb.PrepSQLNull(appointment.Type) +
@"           , " + CommonDb.PrepSQLNull(appointment.Status) +
@"           , " + CommonDb.PrepSQLNull(appointment.PatientStatus) +
@"           , " + appointment.CreatedBy +
@"           , " + string.Format("{0:\\'yyyy-MM-dd HH:mm:ss\\'}", appointment.CreateDate) +
@"           , " + appointment.LastModifiedBy +
@"           , " + string.Format("{0:\\'yyyy-MM-dd HH:mm:ss\\'}", appointment.LastModifiedDate) +
@"           , " + (appointment.Physician?.ToString() ?? "NULL") +
@"           , " + CommonDb.PrepSQLNull(appointment.ExternalId) + ")";

				// With an ExternalId the statement becomes IF NOT EXISTS (...) INSERT ..., so a
				// second import of the same ExternalId writes nothing and raises no error. Without
				// an ExternalId the insert runs unconditionally.
				if (appointment.ExternalId != null)
				{
					sql = @"IF NOT EXISTS (SELECT 1 FROM [dbo].[Appointment] WHERE ExternalId = " + CommonDb.PrepSQL(appointment.ExternalId) + ") " + sql;
				}

				CommonDb.ExecuteNonQuery(connectionString, sql);
            }
            catch (Exception ex)
            {
                string message;
                var errorReportingHelper = new ErrorReportingHelper(connectionString);
                errorReportingHelper.WriteExceptionToTraceAndEmailAdmins(ex,
                    "Error in InsertNewAppointment", out message);
            }
        }

		/// <summary>
		/// Cancels only appointments with this ExternalId whose Status is still Booked. Rows in any
		/// other status are left as they are, and finding no match is not an error.
		/// LastModifiedDate takes this process's local clock in the same quoted format as the
		/// insert.
		/// </summary>
		public static void CancelAppointmentByExternalId(string connectionString, string externalID)
		{
			try
			{
				var sql = @"UPDATE [Appointment]
							SET Status = 'Cancelled'
								, PatientStatus = 'Declined'" +
							string.Format(@"     , LastModifiedDate = {0:\'yyyy-MM-dd HH:mm:ss\'}", DateTime.Now) +
						   @" WHERE [ExternalId] = " + CommonDb.PrepSQL(externalID) +
							@"   AND Status = 'Booked'";

				CommonDb.ExecuteNonQuery(connectionString, sql);
			}
			catch (Exception ex)
			{
				string message;
				var errorReportingHelper = new ErrorReportingHelper(connectionString);
				errorReportingHelper.WriteExceptionToTraceAndEmailAdmins(ex,
					"Error in CancelAppointmentByExternalId", out message);
			}
		}
		/// <summary>
		/// Returns the Appointment key for the ExternalId. The (int?) cast turns a null scalar into
		/// null, and a reported exception also yields null, so null alone does not separate "not
		/// found" from "failed".
		/// </summary>
		public static int? GetAppointmentByExternalId(string connectionString, string externalID)
		{
			try
			{
				var sql = @" SELECT [Appointment]
						  FROM [Appointment]
						 WHERE [ExternalId] = " + CommonDb.PrepSQL(externalID);

				return (int?)CommonDb.ExecuteScalar(connectionString, sql);
			}
			catch (Exception ex)
			{
				string message;
				var errorReportingHelper = new ErrorReportingHelper(connectionString);
				errorReportingHelper.WriteExceptionToTraceAndEmailAdmins(ex,
					"Error in GetAppointmentByExternalId", out message);
				return null;
			}
		}

		/// <summary>
		/// Patient and AppointmentType are joined on Office, so a ChartId matches only in an office
		/// that has an appointment type with that name. When several patients match, TOP 1 with
		/// ORDER BY Patient DESC returns the highest key; for example, keys 7 and 12 give 12.
		/// </summary>
		public static int? GetPatientByAppointmentTypeName(string connectionString, string appointmentTypeName, string chartId)
		{
			try
			{
				var sql = @" SELECT TOP 1 Patient
						  FROM Patient
						  JOIN AppointmentType
							ON AppointmentType.Office = Patient.Office
						 WHERE Patient.ChartId = " + CommonDb.PrepSQL(chartId) +
@"       AND       AppointmentType.Name = " + CommonDb.PrepSQL(appointmentTypeName) +
@" ORDER BY Patient.Patient DESC";

				return (int?)CommonDb.ExecuteScalar(connectionString, sql);
			}
			catch (Exception ex)
			{
				string message;
				var errorReportingHelper = new ErrorReportingHelper(connectionString);
				errorReportingHelper.WriteExceptionToTraceAndEmailAdmins(ex,
					"Error in GetPatientByAppointmentTypeName", out message);
				return null;
			}
		}

		/// <summary>
		/// Does nothing when the record has no AddComment field or the field holds only whitespace.
		/// Both date columns take the record's LastModifiedDate field, and both user columns take
		/// its profile LOGIN, so the comment carries the same time and author as the appointment
		/// save.
		/// </summary>
		public static void AddComment(ref dbRecord appointmentRecord)
		{
			if (!appointmentRecord.Fields.Contains("AddComment") ||
				string.IsNullOrWhiteSpace(appointmentRecord.Fields["AddComment"].Value))
			{
				return;
			}

			var sql = @"INSERT  INTO [dbo].[AppointmentComment]
						   ([Appointment],[Comment],[CreatedBy],[CreateDate],[LastModifiedBy],[LastModifiedDate])
					 VALUES
						(" + CommonDb.PrepSQLIntNull(Convert.ToString(appointmentRecord.PrimaryKeyValue)) +
					  @"     ,  " + CommonDb.PrepSQL(appointmentRecord.Fields["AddComment"].Value) +
					   @"     ,  " + CommonDb.PrepSQLIntNull(appointmentRecord.Profile["LOGIN"]) +
					  @"     ,  " + CommonDb.PrepSQL(appointmentRecord.Fields["LastModifiedDate"].Value) +
					  @"     ,  " + CommonDb.PrepSQLIntNull(appointmentRecord.Profile["LOGIN"]) +
					  @"     ,  " + CommonDb.PrepSQL(appointmentRecord.Fields["LastModifiedDate"].Value) +
					  @"       )";

			try
			{
				CommonDb.ExecuteNonQuery(appointmentRecord.ConnectionString, sql);
				// Clearing the field after a successful insert keeps the same text from being
				// inserted again on the next call. On failure the text is kept and ErrorText grows
				// instead.
				appointmentRecord.Fields["AddComment"].Value = string.Empty;
			}
			catch (Exception ex)
			{
				appointmentRecord.ErrorText += MetastoreStrings.GetMetastoreStringFormat(
					"ERR_ADD_COMMENT_EXCEPTION", ex.Message);
			}
		}

		/// <summary>
		/// Rebuilds the Comments field from AppointmentComment, oldest first, because ORDER BY 1
		/// sorts on CreateDate.
		/// </summary>
		public static void RetrieveComments(ref dbRecord appointmentRecord)
		{
			if (!appointmentRecord.Fields.Contains("Comments"))
			{
				return;
			}

			try
			{
				// The field is emptied first, so each call replaces the earlier text rather than
				// appending to it.
				appointmentRecord.Fields["Comments"].Value = string.Empty;

				using (var reader = CommonDb.ExecuteReader(appointmentRecord.ConnectionString,
				@"SELECT AC.CreateDate
						 , Login.OrderedName
						 , Comment
					  FROM AppointmentComment AC
					  JOIN Login ON Login.Login = AC.CreatedBy
					 WHERE Appointment = " + CommonDb.PrepSQLIntNull(Convert.ToString(appointmentRecord.PrimaryKeyValue)) + @" ORDER BY 1"))
				{
					while (reader.Read())
					{
						// Each comment becomes "date author" on one line, the comment text on the
						// next, then a blank line. The date uses the FIELD_DISPLAYFORMAT_DATETIME
						// system string.
						appointmentRecord.Fields["Comments"].Value +=
							reader.GetDateTime(0).ToString(
								SystemStrings.GetSystemString("FIELD_DISPLAYFORMAT_DATETIME")) + " ";

						appointmentRecord.Fields["Comments"].Value += reader.GetString(1) + "\r\n";

						appointmentRecord.Fields["Comments"].Value += reader.GetString(2) + "\r\n\r\n";
					}
				}
			}
			catch (Exception ex)
			{
				// The error message goes into the field itself, after any comments already read,
				// rather than into ErrorText as AddComment does.
				appointmentRecord.Fields["Comments"].Value += ex.Message;
			}
		}
	}
}
