/*
 * Handles Login lookups and password changes: finding a login by its appointment email, checking a
 * reset's secret answer, writing new hash and salt values, and mailing the user that the password
 * changed. The database methods report and swallow exceptions through ErrorReportingHelper and
 * signal failure by returning null or false.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using WAFdbComponents;
using CommonObjects;
using Dradelor.CloudPAT.Logging.Notification;
using Dradelor.CloudPAT.Utils.Helpers;
using Dradelor.CloudPAT.Utils.Models;

namespace Dradelor.CloudPAT.Utils.ObjectActions
{
	public class LoginActions
	{
		/// <summary>
		/// Null comes back both when no login has this AppointmentEmail and when the query throws.
		/// </summary>
		public static int? GetLoginByAppointmentEmail(string connectionString, string emailAddress)
		{
			try
			{
				var sql = @"SELECT Login
						  FROM Login
						 WHERE AppointmentEmail = " + CommonDb.PrepSQL(emailAddress);

				return (int?)CommonDb.ExecuteScalar(connectionString, sql);

			}
			catch (Exception ex)
			{
				string message;
				var errorReportingHelper = new ErrorReportingHelper(connectionString);
				errorReportingHelper.WriteExceptionToTraceAndEmailAdmins(ex,
					"Error in GetLoginByAppointmentEmail", out message);
				return null;
			}
		}

		/// <summary>
		/// Both paths ignore letter case. The unsalted path compares lowercased text, and the
		/// salted path hashes the lowercased answer, so it matches only a stored hash made from a
		/// lowercased answer.
		/// </summary>
		public static bool IsSecretAnswerValid(LoginResetToken loginResetToken, string secretA)
		{			
			//old hash - compare directly
			if (string.IsNullOrEmpty(loginResetToken.Login.SecretASalt))
			{
				//lowercase both
				return loginResetToken.Login.SecretA.ToLower() == secretA.ToLower();
			}

			//new hash - use this way
			var tempPassword = new CommonPassword(secretA.ToLower(), loginResetToken.Login.SecretASalt, false);
			string compareSecretA = tempPassword.HashedText;

			return compareSecretA == loginResetToken.Login.SecretA;
		}


		/// <summary>
		/// Writes the current hash and salt, plus the two previous ones, in one statement keyed by
		/// login.Id. LastPassChange uses the "s" sortable format. Returns true once the statement
		/// runs, without checking how many rows changed.
		/// </summary>
		public static bool SetNewPassword(string connectionString, Login login)
		{
			try
			{
				var sql = @"UPDATE Login
						   SET Authentication = " + CommonDb.PrepSQL(login.Authentication) +
						 @"     , LastAuthentication = " + CommonDb.PrepSQL(login.LastAuthentication) +
						 @"     , LastAuthentication2 = " + CommonDb.PrepSQL(login.LastAuthentication2) +
						 @"     , Salt = " + CommonDb.PrepSQL(login.Salt) +
						 @"     , LastSalt = " + CommonDb.PrepSQL(login.LastSalt) +
						 @"     , LastSalt2 = " + CommonDb.PrepSQL(login.LastSalt2) +
						 string.Format(@"     , LastPassChange = '{0:s}'", login.LastPassChange) +
						 string.Format(@" WHERE Login = {0}", login.Id);

				CommonDb.ExecuteNonQuery(connectionString, sql);

				return true;
			}
			catch (Exception ex)
			{
				string message;
				var errorReportingHelper = new ErrorReportingHelper(connectionString);
				errorReportingHelper.WriteExceptionToTraceAndEmailAdmins(ex,
					"Error in SetNewPassword", out message);
				return false;
			}

		}


		/// <summary>
		/// Sends the same HTML body and team signature to whatever address is given; nothing in the
		/// message depends on the user.
		/// </summary>
		public static void SetNewPasswordNotify(string email)
		{
			var emailBodySb = new StringBuilder();

			emailBodySb.AppendLine(MetastoreStrings.GetMetastoreString("EMAIL_SETNEWPWD_BODY"));

			//also add fixed team signature at the end
			emailBodySb.AppendLine(MetastoreStrings.GetMetastoreString("CLOUDPAT_TEAM_SIGNATURE"));

			EmailSender emailSender = new EmailSender(
				email,
				MetastoreStrings.GetMetastoreString("EMAIL_SETNEWPWD_SUBJECT"),
				emailBodySb.ToString()) { IsBodyHTML = true };

			emailSender.SendMessage(true);
		}

	}
}
