namespace Dradelor.CloudPAT.Utils.ObjectActions
{
    using Dradelor.CloudPAT.Utils.Notification;
    using Dradelor.CloudPAT.Utils.Utils;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;
    using WAFdbComponents;

    /// <summary>
    /// Study Actions Class.
    /// </summary>
    public static class StudyActions
    {
        /// <summary>
        /// Metastore string keys; the methods below resolve these through MetastoreStrings to get
        /// the e-mail subject and body text.
        /// </summary>
        public const string StringsAssignedSubject = "STUDY_ASSIGNED_SUBJECT";
        public const string StringsAssignedBody = "STUDY_ASSIGNED_BODY";
        public const string StringsUnassignedSubject = "STUDY_UNASSIGNED_SUBJECT";
        public const string StringsUnassignedBody = "STUDY_UNASSIGNED_BODY";
        public const string StringsTicklerSubject = "DAILY_POOL_TICKLER_SUBJECT";
        public const string StringsTicklerBody = "DAILY_POOL_TICKLER_BODY";
        public const string StringsTicklerHeader = "DAILY_POOL_TICKLER_HEADER";
        #region Shared Methods 
        /// <summary>
        /// Checks if there is an eligible interpreter in the pool.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="pool">The pool.</param>
        /// <param name="state">The state.</param>
        /// <returns>True if there is an eligible interpreter in the pool, otherwise false.</returns>
        public static bool PoolHasEligibleInterp(string connectionString, int pool, string state)
        {
            // Only pool members who are signature authorities and hold a certification for the
            // given state are counted, so a pool with members but none certified for that state
            // returns false.
            string sql = "SELECT COUNT(1) " +
                " FROM InterpreterPoolLogin " +
                "       JOIN InterpreterCertification ON InterpreterCertification.Login = InterpreterPoolLogin.Login" + string.Format(" WHERE InterpreterPoolLogin.InterpreterPool = {0}", pool) + 
                "       AND       InterpreterCertification.State = " + CommonDb.PrepSQLNull(state) +
                "       AND       InterpreterPoolLogin.IsSignatureAuthority = 1";
            // A null state is passed through PrepSQLNull, so the result depends on how the column
            // compares against that value.
            return Convert.ToInt32(CommonDb.ExecuteScalar(connectionString, sql).ToString()) != 0;
        }
        #endregion
        #region Admin Functions
        #region Functions that were previously done with sp_AssignResultToMe (for login users)
        /// <summary>
        /// Pulls the result.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="result">The result.</param>
        /// <param name="user">The user.</param>
        /// <param name="message">The message.</param>
        /// <param name="validateOnly">If true, then only validates that result can be reassigned</param>
        /// <returns></returns>
        public static bool PullResult(string connectionString, int result, int user, out string message, bool validateOnly = false)
        {

            try
            {
                // The user id is passed twice, both as the person assigning and as the new
                // reviewer, because pulling a result assigns it to the caller.
                string sp = string.Format("EXEC sp_AssignResultReviewer {0}, {1}, {2}, 0, {3}", result, user, user, (validateOnly) ? 1 : 0);
                // The procedure returns a single code. A negative code is an error, and zero or
                // above counts as success.
                int ret = Convert.ToInt32(CommonDb.ExecuteScalar(connectionString, sp).ToString());

                // The negative code becomes part of the string key, so -2 looks up
                // "ERR_ASSIGN_RESULT_LOGIN-2". Every code the procedure can return needs a
                // matching metastore entry.
                if (ret < 0)
                {
                    message = MetastoreStrings.GetMetastoreString(string.Format("ERR_ASSIGN_RESULT_LOGIN{0}", ret));
                    return false;
                }

                message = MetastoreStrings.GetMetastoreString("INFO_ASSIGN_RESULT_LOGIN_SUCCESS");
                return true;
            }
            catch (Exception ex)
            {
                // Any database or conversion failure is reported through the message, and the
                // method never throws.
                message = MetastoreStrings.GetMetastoreStringFormat("ERR_REVIEWER_CHANGE_EXCEPTION", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Assigns a result to an interpreter pool login.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="result">The result.</param>
        /// <param name="interpreterPoolLogin">The interpreter pool login.</param>
        /// <param name="user">The user.</param>
        /// <param name="isAdmin">Indicates if the user is an admin.</param>
        /// <param name="message">The message.</param>
        /// <returns>True if the assignment is successful, otherwise false.</returns>
        public static bool AssignResultInterpreterPoolLogin(string connectionString, int result, int interpreterPoolLogin, int user, bool isAdmin, out string message)
        {
            try
            {
                int returnCode = 0;
                int studyKey = 0;
                int reviewerKey = 0;

                // The procedure returns rows of return code, study key and reviewer key. If
                // several rows come back, only the last one is kept.
                using (IDataReader rdr = CommonDb.ExecuteReader(connectionString, string.Format("EXEC sp_AssignResultInterpreterPoolLogin {0}, {1}, {2}, {3}", result, interpreterPoolLogin, user, (isAdmin) ? 1 : 0)))
                {
                    while (rdr.Read())
                    {
                        returnCode = NullSafeGetter.GetValueOrDefault<int>(rdr, 0);
                        studyKey = NullSafeGetter.GetValueOrDefault<int>(rdr, 1);
                        reviewerKey = NullSafeGetter.GetValueOrDefault<int>(rdr, 2);
                    }
                }

                // If no row comes back, returnCode stays zero and the call counts as success. Mail is then
                // attempted for study 0 and login 0.
                if (returnCode == 0)
                {
                    //send email notification only if the assignment is valid
                    SendStudyMailToUser(connectionString, studyKey.ToString(), reviewerKey.ToString(), StringsAssignedSubject, StringsAssignedBody);
                    message = MetastoreStrings.GetMetastoreString("INFO_ASSIGN_RESULT_LOGIN_SUCCESS");
                    return true;
                }

                // A non-zero code maps to the key "ERR_ASSIGN_RESULT_LOGIN" followed by the code,
                // the same pattern PullResult uses.
                message = MetastoreStrings.GetMetastoreString(string.Format("ERR_ASSIGN_RESULT_LOGIN{0}", returnCode));
                return false;
            }
            catch (Exception ex)
            {
                message = MetastoreStrings.GetMetastoreStringFormat("ERR_REVIEWER_CHANGE_EXCEPTION", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Releases the result.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="result">The result.</param>
        /// <param name="user">The user.</param>
        /// <param name="isAdmin">Indicating if the user is an admin.</param>
        /// <param name="message">The message.</param>
        /// <returns>True if the result was successfully released; otherwise false.</returns>
        public static bool ReleaseResult(string connectionString, int result, int user, bool isAdmin, out string message)
        {
            try
            {
                int returnCode = 0;
                int studyKey = 0;
                int reviewerKey = 0;

                // This reads the same three-column shape as the assign procedure, and only the
                // last row counts.
                using (IDataReader rdr = CommonDb.ExecuteReader(connectionString, string.Format("EXEC sp_ReleaseResult {0}, {1}, {2}", result, user, (isAdmin) ? 1 : 0)))
                {
                    while (rdr.Read())
                    {
                        returnCode = NullSafeGetter.GetValueOrDefault<int>(rdr, 0);
                        studyKey = NullSafeGetter.GetValueOrDefault<int>(rdr, 1);
                        reviewerKey = NullSafeGetter.GetValueOrDefault<int>(rdr, 2);
                    }
                }

                // The unassigned mail goes to the reviewer the procedure reports, and only if the
                // study has been analysed.
                if (returnCode == 0)
                {
                    //send email notification only if release is valid
                    SendStudyMailToUser(connectionString, studyKey.ToString(), reviewerKey.ToString(), StringsUnassignedSubject, StringsUnassignedBody);
                    message = MetastoreStrings.GetMetastoreString("INFO_RELEASE_RESULT_LOGIN_SUCCESS");
                    return true;
                }

                message = MetastoreStrings.GetMetastoreString(string.Format("ERR_RELEASE_RESULT_LOGIN{0}", returnCode));
                return false;
            }
            catch (Exception ex)
            {
                message = MetastoreStrings.GetMetastoreStringFormat("ERR_REVIEWER_CHANGE_EXCEPTION", ex.Message);
                return false;
            }
        }
        #endregion
        #region Functions that are no longer partially done with sp_AssignResultToMe (for login users)

        /// <summary>
        /// Handles the StudyReviewFieldName change.
        /// </summary>
        /// <param name="studyRecord">The study record.</param>
        /// <param name="reviewFieldName">Name of the study reviewFieldName field.</param>
        /// <returns>No return value.</returns>
        /// <remarks>
        /// An error gets written to ErrorText if the reviewFieldName change is invalid.
        /// </remarks>
        public static void HandleStudyReviewerChange(ref dbRecord studyRecord, string reviewFieldName = "Review")
        {
            string assignmentPool = string.Empty;
            // This is a string because it is formatted straight into the SQL template.
            string assignmentPoolChanged = "0";  // zero if change in reviewer; one if change in pool
            bool isAssignmentPoolSet = false;

            // A pool change takes priority. An empty pool value still marks the pool as changed
            // but sends no pool mail.
            if (studyRecord.Fields.Contains("InterpreterPool") && studyRecord.Fields["InterpreterPool"].IsModified())
            {
                assignmentPool = studyRecord.Fields["InterpreterPool"].Value;
                assignmentPoolChanged = "1";
                isAssignmentPoolSet = !string.IsNullOrEmpty(assignmentPool);
            }

            try
            {
                // "HANDLE_REV_CHANGE" is a metastore SQL template. Its placeholders, in order, are
                // study key, reviewer, pool-changed flag, pool, acting login and assignment date.
                // int.Parse throws on a non-numeric key, and the catch below records that error.
                string sql = MetastoreStrings.GetMetastoreStringFormat("HANDLE_REV_CHANGE",
                    int.Parse(studyRecord.PrimaryKeyValue),
                    CommonDb.PrepSQLIntNull(studyRecord.Fields[reviewFieldName].Value),
                    assignmentPoolChanged,
                    CommonDb.PrepSQLIntNull(assignmentPool),
                    CommonDb.PrepSQLIntNull(studyRecord.Profile["LOGIN"]),
                    CommonDb.PrepSQLNull(studyRecord.Fields["AssignmentDate"].Value)
                );

                CommonDb.ExecuteNonQuery(studyRecord.ConnectionString, sql);
            }
            catch (Exception ex)
            {
                // ErrorText is overwritten rather than appended. Notifications below are still
                // attempted even when the update failed.
                studyRecord.ErrorText = MetastoreStrings.GetMetastoreStringFormat("ERR_REVIEWER_CHANGE_EXCEPTION", ex.Message);
            }

            // If a pool was changed or assigned to first time, workflow trigger
            if (isAssignmentPoolSet)
            {
                // send email to pool group
                SendStudyMailToPool(studyRecord.ConnectionString, studyRecord.PrimaryKeyValue, StringsAssignedSubject, StringsAssignedBody);
            }
            else
            {
                // If a reviewer was assigned, workflow trigger
                // send email to the reviewer
                SendStudyMailToUser(studyRecord.ConnectionString, studyRecord.PrimaryKeyValue, studyRecord.Fields[reviewFieldName].Value, StringsAssignedSubject, StringsAssignedBody);
            }

            // If a reviewer was unassigned, workflow trigger
            // send email to the previous reviewer
            SendStudyMailToUser(studyRecord.ConnectionString, studyRecord.PrimaryKeyValue, studyRecord.Fields[reviewFieldName].OriginalValue, StringsUnassignedSubject, StringsUnassignedBody);
        }
        #endregion
        /// <summary>
        /// Handles the Review field change of a result.
        /// </summary>
        /// <param name="resultRecord">The result record.</param>
        /// <param name="studyKey">The study key.</param>
        /// <returns>No return value.</returns>
        /// <remarks>
        /// An error gets written to ErrorText if the reviewer change is invalid.
        /// </remarks>
        public static void HandleResultReviewerChange(ref dbRecord resultRecord, string studyKey, string reviewerFieldName = "Review")
        {
            // Same flow as HandleStudyReviewerChange, except the update targets the result while
            // mail goes out under the given study key.
            string assignmentPool = string.Empty;
            string assignmentPoolChanged = "0";  // zero if change in reviewer; one if change in pool
            bool isAssignmentPoolSet = false;
            if (resultRecord.Fields.Contains("InterpreterPool") && resultRecord.Fields["InterpreterPool"].IsModified())
            {
                assignmentPool = resultRecord.Fields["InterpreterPool"].Value;
                assignmentPoolChanged = "1";
                isAssignmentPoolSet = !string.IsNullOrEmpty(assignmentPool);
            }

            try
            {
                string sql = MetastoreStrings.GetMetastoreStringFormat("HANDLE_RSLT_REV_CHANGE",
                    int.Parse(resultRecord.PrimaryKeyValue),
                    CommonDb.PrepSQLIntNull(resultRecord.Fields[reviewerFieldName].Value),
                    assignmentPoolChanged,
                    CommonDb.PrepSQLIntNull(assignmentPool),
                    CommonDb.PrepSQLIntNull(resultRecord.Profile["LOGIN"]),
                    CommonDb.PrepSQLNull(resultRecord.Fields["AssignmentDate"].Value)
                );

                CommonDb.ExecuteNonQuery(resultRecord.ConnectionString, sql);
            }
            catch (Exception ex)
            {
                resultRecord.ErrorText = MetastoreStrings.GetMetastoreStringFormat("ERR_REVIEWER_CHANGE_EXCEPTION", ex.Message);
            }

            // If a pool was changed or assigned to first time, workflow trigger
            if (isAssignmentPoolSet)
            {
                // send email to pool group
                SendStudyMailToPool(resultRecord.ConnectionString, studyKey, StringsAssignedSubject, StringsAssignedBody);
            }
            else
            {
                // If a reviewer was assigned, workflow trigger
                // send email to the reviewer
                SendStudyMailToUser(resultRecord.ConnectionString, studyKey, resultRecord.Fields[reviewerFieldName].Value, StringsAssignedSubject, StringsAssignedBody);
            }
            // If a reviewer was unassigned, workflow trigger
            // send email to the previous reviewer
            SendStudyMailToUser(resultRecord.ConnectionString, studyKey, resultRecord.Fields[reviewerFieldName].OriginalValue, StringsUnassignedSubject, StringsUnassignedBody);
        }
        #endregion

        /// <summary>
        /// Handles the AddComment field.
        /// </summary>
        /// <param name="resultRecord">The result record.</param>
        public static void AddComment(ref dbRecord resultRecord)
        {
            // Whitespace-only comments are ignored, so no empty rows get inserted.
            if (resultRecord.Fields.Contains("AddComment") && !string.IsNullOrWhiteSpace(resultRecord.Fields["AddComment"].Value))
            {
                try
                {
                    // CreateDate and LastModifiedDate both take the record's LastModifiedDate, so
                    // the comment is dated to this save.
                    string sql = "INSERT  INTO [dbo].[ResultComment]" +
                        "       ([Result]," +
                        "[Comment]," +
                        "[CreatedBy]," +
                        "[CreateDate]," +
                        "[LastModifiedBy]," +
                        "[LastModifiedDate])" +
                        "VALUES (" + int.Parse(resultRecord.PrimaryKeyValue) +
                        "     ,  " + CommonDb.PrepSQL(resultRecord.Fields["AddComment"].Value) +
                        "     ,  " + CommonDb.PrepSQLIntNull(resultRecord.Profile["LOGIN"]) +
                        "     ,  " + CommonDb.PrepSQL(resultRecord.Fields["LastModifiedDate"].Value) +
                        "     ,  " + CommonDb.PrepSQLIntNull(resultRecord.Profile["LOGIN"]) +
                        "     ,  " + CommonDb.PrepSQL(resultRecord.Fields["LastModifiedDate"].Value) +
                        "       )";

                    CommonDb.ExecuteNonQuery(resultRecord.ConnectionString, sql);
                    // The input field is cleared only after a successful insert. On failure the
                    // text stays so it can be resubmitted.
                    resultRecord.Fields["AddComment"].Value = string.Empty;
                }
                catch (Exception ex)
                {
                    // Appended, not assigned, so errors from earlier handlers in the same save are
                    // kept.
                    resultRecord.ErrorText += MetastoreStrings.GetMetastoreStringFormat("ERR_ADD_COMMENT_EXCEPTION", ex.Message);
                }
            }
        }

        /// <summary>
        /// Retrieves the comments to populate the Comments field.
        /// <remarks>
        /// An error gets written to the Comments field if this fails.
        /// </remarks>        
        /// </summary>
        /// <param name="resultRecord">The result record.</param>
        /// <returns>No return value.</returns>        
        public static void RetrieveComments(ref dbRecord resultRecord)
        {
            if (resultRecord.Fields.Contains("Comments"))
            {
                try
                {
                    // The field is cleared first so the text is rebuilt on every call and never
                    // builds up across calls.
                    resultRecord.Fields["Comments"].Value = string.Empty;
                    // ORDER BY 1 sorts by CreateDate, so the oldest comment comes first. The inner
                    // join skips comments whose creator has no Login row.
                    using (IDataReader rdr = CommonDb.ExecuteReader(resultRecord.ConnectionString, "SELECT RC.CreateDate, " +
                    "       Login.OrderedName, " +
                    "       Comment " +
                    "  FROM ResultComment RC " +
                    "       JOIN Login ON Login.Login = RC.CreatedBy" +
                    " WHERE Result = " + int.Parse(resultRecord.PrimaryKeyValue) + " ORDER BY 1"))
                    {
                        while (rdr.Read())
                        {
                            // Each entry is written as "date name", a line break, the comment, and
                            // then a blank line. GetString throws on a null name or comment, and
                            // the catch turns that into appended text.
                            resultRecord.Fields["Comments"].Value += rdr.GetDateTime(0).ToString(SystemStrings.GetSystemString("FIELD_DISPLAYFORMAT_DATETIME")) + " ";
                            resultRecord.Fields["Comments"].Value = resultRecord.Fields["Comments"].Value + rdr.GetString(1) + "\r\n";
                            resultRecord.Fields["Comments"].Value = resultRecord.Fields["Comments"].Value + rdr.GetString(2) + "\r\n\r\n";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure appends the exception text into the displayed comments instead of
                    // raising it.
                    resultRecord.Fields["Comments"].Value += ex.Message;
                }
            }
        }
        #region Private Methods
        /// <summary>
        /// Sends an email notification to the interpreter pool.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="studyKey">The study key.</param>
        /// <param name="MS_Subject">The subject.</param>
        /// <param name="MS_Body">The body.</param>
        private static void SendStudyMailToPool(string connectionString, string studyKey, string MS_Subject, string MS_Body)
        {
            // Do not send notification if the study has not been analyzed
            if (!StudyHasSuccessfulAnalysis(connectionString, studyKey)) return;

            int studyId;
            // The study key is checked only after the analysis check, which already returns false
            // for non-numeric keys.
            if (!int.TryParse(studyKey, out studyId)) return;

            string email;
            string fullName;
            const string sqlStr = "SELECT * FROM  [ufn_NotifyEmailsForStudy] ({0})";
            // The function decides who in the pool gets mail. Each row returned gets its own
            // message.
            using (IDataReader rdr = CommonDb.ExecuteReader(connectionString, string.Format(sqlStr, studyId)))
            {
                while (rdr.Read())
                {
                    email = rdr["Email"].ToString();
                    fullName = rdr["FullName"].ToString();

                    StudyEmail.Send(connectionString, studyKey, email, fullName, MetastoreStrings.GetMetastoreString(MS_Subject), MetastoreStrings.GetMetastoreString(MS_Body), MetastoreStrings.GetMetastoreString("CLOUDPAT_TEAM_SIGNATURE"));
                }

            }
        }

        /// <summary>
        /// Sends an email notification to the reviewer.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="studyKey">The study key.</param>
        /// <param name="loginKey">The login key.</param>
        /// <param name="MS_Subject">The subject.</param>
        /// <param name="MS_Body">The body.</param>
        private static void SendStudyMailToUser(string connectionString, string studyKey, string loginKey, string MS_Subject, string MS_Body)
        {
            // Mail about a study that has no analysis file is suppressed for both assign and
            // unassign notices.
            if (!StudyHasSuccessfulAnalysis(connectionString, studyKey)) return;

            string email = "";
            string fullname = "";

            // An empty or non-numeric login, for example an unset reviewer, means nothing is sent.
            if (string.IsNullOrEmpty(loginKey)) return;
            int loginId;
            if (!int.TryParse(loginKey, out loginId)) return;
            // Logins with Notify turned off match no row, so their email stays empty and nothing
            // is sent.
            const string sqlStr = "SELECT FullName,Email FROM Login Where Login = {0} AND Notify = 1";
            using (IDataReader rdr = CommonDb.ExecuteReader(connectionString, string.Format(sqlStr, loginId)))
            {
                if (rdr.Read())
                {
                    email = rdr["Email"].ToString();
                    fullname = rdr["FullName"].ToString();
                }
            }

            if (!string.IsNullOrEmpty(email))
                StudyEmail.Send(connectionString, studyKey, email, fullname, MetastoreStrings.GetMetastoreString(MS_Subject), MetastoreStrings.GetMetastoreString(MS_Body), MetastoreStrings.GetMetastoreString("CLOUDPAT_TEAM_SIGNATURE"));
        }

        /// <summary>
        /// Indicates if a study has been successfully analyzed.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="studyKey">The study key.</param>
        /// <returns>True if the study has an analysis file (not null), otherwise false.</returns>
        private static bool StudyHasSuccessfulAnalysis(string connectionString, string studyKey)
        {
            int studyId;
            if (!int.TryParse(studyKey, out studyId)) return false;

            // This counts Study rows, so the result is above zero only when this study exists and
            // has an analysis file set.
            string sql = "SELECT COUNT(Study) FROM Study WHERE Study.Study=" + studyId + " AND Study.AnalysisFile IS NOT NULL";
            return Convert.ToInt32(CommonDb.ExecuteScalar(connectionString, sql).ToString()) != 0;
        }
        #endregion
    }
}
