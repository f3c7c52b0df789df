/*
 * Runs the forgotten-password token cycle. GenerateAndSendNewToken invalidates a login's earlier
 * tokens, stores a new GUID token and emails a link that carries it. GetLoginResetToken accepts a
 * token only for the matching active login, only while it is unused and younger than
 * TokenTimeoutMinutes. UseLoginResetToken then marks the token used so it can no longer be
 * fetched. Part of the SQL comes from Metastore strings; the rest is built here.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Threading;
using WAFdbComponents;
using CommonObjects;
using Dradelor.CloudPAT.Utils.Models;
using Dradelor.CloudPAT.Utils.Utils;
using Dradelor.CloudPAT.Utils.Helpers;

using Dradelor.CloudPAT.Logging.Notification;

namespace Dradelor.CloudPAT.Utils.ObjectActions
{
	public class LoginResetTokenActions
	{
		/// <summary>
		/// Age limit applied in GetLoginResetToken: a token created 15 or more minutes ago no
		/// longer matches.
		/// </summary>
		private const int TokenTimeoutMinutes = 15;

		/// <summary>
		/// Returns true both when the login is unknown and when a token was sent, so the result
		/// does not show whether the login id exists. It returns false only when storing or mailing
		/// fails. The lookup runs outside the try, so its exceptions reach the caller.
		/// </summary>
		public static bool GenerateAndSendNewToken(string connectionString, string loginId)
		{
			var loginFound = false;
			string sql = MetastoreStrings.GetMetastoreStringFormat("GET_LOGIN_AND_EMAIL_SQL", CommonDb.PrepSQL(loginId.ToUpper()));
			var loginInt = -1;
			var loginEmail = string.Empty;

			using (var reader = CommonDb.ExecuteReader(connectionString, sql))
			{
				if (reader.Read())
				{
					loginFound = true;
					loginInt = reader.GetValueOrDefault<int>("Login");
					loginEmail = reader.GetValueOrDefault<string>("Email");
				}
			}

			if (!loginFound)
			{
				// NextDouble lies in [0,1), so the wait is 2000 to 2999 ms before returning the
				// same true as a sent token.
				var randomWaitTime = 2000 + (int) (new Random().NextDouble()*1000);
				Thread.Sleep(randomWaitTime);
				return true;
			}

			try
			{
				// One timestamp serves both the invalidation and the two date columns of the new
				// row.
				var dateSql = CommonDb.PrepSQL(DateTime.Now.ToString("s"));
				var newToken = Guid.NewGuid().ToString();

				// This runs before the insert, so nothing it changes can include the new token.
				sql = MetastoreStrings.GetMetastoreStringFormat("INVALIDATE_TOKENS_SQL", loginInt, dateSql);
				CommonDb.ExecuteNonQuery(connectionString, sql);

				// The new token starts with Used = 0. Its CreateDate is the point the timeout in
				// GetLoginResetToken is measured from.
				sql = @"INSERT LoginResetToken
					( [Login]
					, [CreateDate]
					, [LastModifiedDate]
					, [Token]
					, [Used])VALUES" +
					string.Format("     ( {0}", loginInt) +
					@"     , " + dateSql +
					@"     , " + dateSql +
					@"     , '" + newToken + @"'
						, 0)";

				CommonDb.ExecuteNonQuery(connectionString, sql);

				// A mail failure lands in the catch and returns false, even though the token row
				// is already stored.
				SendPasswordResetEmail(loginEmail, newToken);

				return true;
			}
			catch (Exception ex)
			{
				string message;
				var errorReportingHelper = new ErrorReportingHelper(connectionString);
				errorReportingHelper.WriteExceptionToTraceAndEmailAdmins(ex,
					"Error in GenerateAndSendNewToken", out message);

				return false;
			}
		}

		public static LoginResetToken GetLoginResetToken(string connectionString, string token, string loginId)
		{
			// For example, a call at 10:30 gives validTime 10:15, so a token created at 10:14 is
			// not found.
			var validTime = DateTime.Now.AddMinutes(-TokenTimeoutMinutes);

			try
			{
				//first check if exists 
				var sql = @"SELECT LoginResetToken
						 , Login.Login
						 , Login.Email
						 , Login.Salt
						 , Login.LastSalt
						 , Login.LastSalt2
						 , Login.Authentication
						 , Login.LastAuthentication
						 , Login.LastAuthentication2
						 , Login.LastPassChange
						 , Login.SecretQ
						 , Login.SecretA
						 , Login.SecretASalt
					  FROM LoginResetToken
					  JOIN Login ON Login.Login = LoginResetToken.Login
					 WHERE LoginResetToken.Token = " + CommonDb.PrepSQL(token) +
					 @"       AND       Login.Login_Id = " + CommonDb.PrepSQL(loginId) +
					 @"       AND       Login.Active = 1" +
					 @"       AND       LoginResetToken.Used = 0" +
					 @"       AND" +
					string.Format(@"       LoginResetToken.CreateDate > '{0:s}'", validTime);


				using (var reader = CommonDb.ExecuteReader(connectionString, sql))
				{
					// Only the first matching row is read. With no row, or after a reported
					// exception, the method falls through and returns null.
					if (reader.Read())
					{
						// Token is set from the caller's value rather than re-read. The secret
						// fields let the result go straight to LoginActions.IsSecretAnswerValid,
						// which reads Login.SecretA and SecretASalt.
						var loginResetToken = new LoginResetToken
						{
							Id = reader.GetValueOrDefault<int>("LoginResetToken"),
							Login = new Login
							{
								Id = reader.GetValueOrDefault<int>("Login"),
								Email = reader.GetValueOrDefault<string>("Email"),

								Authentication = reader.GetValueOrDefault<string>("Authentication"),
								LastAuthentication = reader.GetValueOrDefault<string>("LastAuthentication"),
								LastAuthentication2 = reader.GetValueOrDefault<string>("LastAuthentication2"),

								Salt = reader.GetValueOrDefault<string>("Salt"),
								LastSalt = reader.GetValueOrDefault<string>("LastSalt"),
								LastSalt2 = reader.GetValueOrDefault<string>("LastSalt2"),

								LastPassChange = reader.GetValueOrDefault<DateTime>("LastPassChange"),

								SecretQ = reader.GetValueOrDefault<string>("SecretQ"),
								SecretA = reader.GetValueOrDefault<string>("SecretA"),
								SecretASalt = reader.GetValueOrDefault<string>("SecretASalt")
							},
							Token = token
						};

						return loginResetToken;
					}
				}
			}
			catch (Exception ex)
			{
				string message;
				var errorReportingHelper = new ErrorReportingHelper(connectionString);
				errorReportingHelper.WriteExceptionToTraceAndEmailAdmins(ex,
					"Error in GetLoginResetToken", out message);
			}

			return null;
		}

		/// <summary>
		/// Marks the token used, so GetLoginResetToken no longer returns it. Returns true once the
		/// update runs, even if no row had this key.
		/// </summary>
		public static bool UseLoginResetToken(string connectionString, int loginResetToken)
		{
			try
			{
				var sql = @"UPDATE LoginResetToken
						   SET Used = 1" +
						 string.Format(@" WHERE LoginResetToken = {0}", loginResetToken);

				CommonDb.ExecuteNonQuery(connectionString, sql);

				return true;
			}
			catch (Exception ex)
			{
				string message;
				var errorReportingHelper = new ErrorReportingHelper(connectionString);
				errorReportingHelper.WriteExceptionToTraceAndEmailAdmins(ex,
					"Error in UseLoginResetToken", out message);

				return false;
			}
		}

		private static void SendPasswordResetEmail(string email, string token)
		{
			var emailBodySb = new StringBuilder();

			// The link carries only the token, while GetLoginResetToken also requires a matching
			// login id.
			var url = UrlHelper.BaseUrl() + "ResetPwd.aspx?__pwtok=" + token;

			emailBodySb.AppendLine(MetastoreStrings.GetMetastoreStringFormat("EMAIL_FORGOTPWD_BODY", url));

			//also add fixed team signature at the end
			emailBodySb.AppendLine(MetastoreStrings.GetMetastoreString("CLOUDPAT_TEAM_SIGNATURE"));

			EmailSender emailSender = new EmailSender(
				email,
				MetastoreStrings.GetMetastoreString("EMAIL_FORGOTPWD_SUBJECT"),
				emailBodySb.ToString()){IsBodyHTML = true};

			emailSender.SendMessage(true);
		}
	}
}
