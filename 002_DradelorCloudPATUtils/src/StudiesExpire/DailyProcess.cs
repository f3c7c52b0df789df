using Dradelor.CloudPAT.Utils.Helpers;
using Dradelor.CloudPAT.Utils.StudiesExpire.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.StudiesExpire
{
    /// <summary>
    /// Manages the process of checking whether there are studies that should be
    /// removed from offices with study expiry enabled, transfer them to another office,
    /// and clear the review and pool assignments for these studies.
    /// </summary>
    public class DailyProcess
    {
        /// <summary>
        /// Every failure in this class is emailed under this subject and then swallowed, so the
        /// daily run never throws to its caller.
        /// </summary>
        private const string EmailSubject = "Office Expiry Error";
        /// <summary>
        /// Gets the connection string of the portal database.
        /// </summary>
        private readonly string connectionString = ConfigurationManager.AppSettings["connectionString"];

        /// <summary>
        /// Checks for the studies eligible for moving based on: 
        /// StudyRetention from Office table,
        /// study lock date is older than StudyRetention days,
        /// and no patient data has been modified within the retention period.
        /// </summary>
        public void CheckForExpiredStudies()
        {
            // All offices are read into a list before processing so the reader is closed before
            // the per-office queries run.
            var officeList = new List<OfficeRetentionInfo>();

            var retentionSql = @"SELECT Office
     , ExpiredStudiesOffice
     , StudyRetention 
FROM [Office]
WHERE StudiesExpire = 1";

            try
            {
                // Process all offices and their retention policies
                using (var reader = CommonDb.ExecuteReader(connectionString, retentionSql))
                {
                    while (reader.Read())
                    {
                        // The casts throw if any of these columns is NULL. That aborts the listing
                        // for every office, and the error is emailed.
                        officeList.Add(new OfficeRetentionInfo()
                        {
                            Office = (int)reader["Office"],
                            ExpiredStudiesOffice = (int)reader["ExpiredStudiesOffice"],
                            StudyRetention = (int)reader["StudyRetention"]
                        });
                    }
                }

                // Process expiration for each office
                officeList.ForEach(t => ProcessOfficeRetention(t));
            }
            catch (Exception ex)
            {
                string emailMessage;
                var errorHelper = new ErrorReportingHelper(connectionString);
                errorHelper.WriteExceptionToTraceAndEmailAdmins(ex, EmailSubject, out emailMessage);
            }
        }

        /// <summary>
        /// Processes the set of studies eligible for moving for an individual office.
        /// </summary>
        /// <param name="officeRetentionInfo">Retention settings of the office</param>
        private void ProcessOfficeRetention(OfficeRetentionInfo officeRetentionInfo)
        {
            var patientsOnList = new List<int>();
            DateTime retentionStart;
            string checkSql;

            // The cut-off is local midnight, StudyRetention days back. With retention 30, a run at
            // any time on day D gives midnight of D-30; a lock at exactly that instant is not
            // older and stays.
            retentionStart = DateTime.Now.Date.AddDays(-officeRetentionInfo.StudyRetention);
            // Get a list of patients and related studies eligible for moving, based on
            checkSql = @"SELECT DISTINCT Patient 
FROM Result R
      JOIN Study S ON S.Study = R.Study" +
        // Office of their last processed study matches the current office
        string.Format(@" WHERE Office = {0}", officeRetentionInfo.Office) +
        // Last processed set of study results are locked
        @"      AND 
      R.Locked = 1
      AND" +
        // Last processed set of study results are older than retention days based on LockDate
        string.Format(@"      R.LockDate < '{0:yyyy-MM-dd}'", retentionStart) +
        // Last modified date of all info associated with all patient's study is older 
        // than the specified retention criteria
        @"      AND 
      (
        SELECT MAX(MaxDate) 
        FROM (
          SELECT (
                   SELECT MAX(v)
                   FROM (VALUES (Result.LockDate), (Result.LastModifiedDate), (Result.AssignmentDate)
                              , (ResultComment.LastModifiedDate)
                              , (Study.LastModifiedDate), (Study.AssignmentDate)
                              , (Patient.LastModifiedDate)
                              , (PatientCompliance.LastModifiedDate)
                              , (PatientForm.LastModifiedDate)
                              , (PatientUploadDevice.LastModifiedDate), (PatientUploadDevice.RespondedOn), (PatientUploadDevice.StatusChangeDate)
                              , (PatientInitDevice.LastModifiedDate), (PatientInitDevice.RespondedOn), (PatientInitDevice.StatusChangeDate)
                              , (PatientDisease.LastModifiedDate)
                              , (PatientMedication.LastModifiedDate)
                        ) AS value(v)
                 ) AS [MaxDate]
            FROM Result 
                  JOIN Study ON Study.Study = Result.Study
                  JOIN Patient ON Patient.Patient = Study.Patient
                  LEFT JOIN ResultComment ON ResultComment.Result = Result.Result
                  LEFT JOIN PatientCompliance ON PatientCompliance.Patient = Patient.Patient
                  LEFT JOIN PatientForm ON PatientForm.Patient = Patient.Patient
                  LEFT JOIN PatientUploadDevice ON PatientUploadDevice.Patient = Patient.Patient
                  LEFT JOIN PatientInitDevice ON PatientInitDevice.Patient = Patient.Patient
                  LEFT JOIN PatientDisease ON PatientDisease.Patient = Patient.Patient
                  LEFT JOIN PatientMedication ON PatientMedication.Patient = Patient.Patient
            WHERE Patient.Patient = S.Patient 
             ) AS Dates" +
        string.Format(@"       ) < '{0:yyyy-MM-dd}'", retentionStart);

            try
            {

                using (var reader = CommonDb.ExecuteReader(connectionString, checkSql))
                {
                    while (reader.Read())
                    {
                        patientsOnList.Add((int)reader["Patient"]);
                    }
                }

                // Called even when the list is empty; ProcessExpiredPatients returns early in that
                // case.
                ProcessExpiredPatients(patientsOnList, officeRetentionInfo.ExpiredStudiesOffice);

            }
            catch (Exception ex)
            {
                string emailMessage;
                var errorHelper = new ErrorReportingHelper(connectionString);
                errorHelper.WriteExceptionToTraceAndEmailAdmins(ex, EmailSubject, out emailMessage);
            }
        }

        /// <summary>
        /// Processes the expiration of a list of patients:
        /// transferring to a new office.
        /// </summary>
        /// <param name="patients">List of patients as int</param>
        /// <param name="newOffice">Office to move the patients to</param>
        private void ProcessExpiredPatients(List<int> patients, int newOffice)
        {
            // The early return also keeps an empty "IN ()" out of the generated SQL, which SQL
            // Server rejects.
            if (patients.Count == 0)
            {
                // Nothing to do here.
                return;
            }

            // For example, patients 12 and 15 give "12,15", which goes inside the IN lists.
            var patientsClause = string.Join(",", patients);
            // This runs outside the transaction. If it fails, or the patients have no studies, the
            // clause is empty, the study update then fails, and the whole transaction rolls back.
            var studyClause = GetStudyClause(patientsClause);


            try
            {
                using (IDbConnection conn = CommonDb.CreateDbConnection(connectionString))
                {
                    // Database update transaction
                    conn.Open();
                    // The Patient, PatientForm, Study and Result updates commit together or not at
                    // all.
                    using (IDbTransaction tran = conn.BeginTransaction())
                    {
                        try
                        {
                            // Office update for patient-related records
                            UpdateBatchOffice(conn, tran, "Patient", patientsClause, newOffice);
                            UpdateBatchOffice(conn, tran, "PatientForm", patientsClause, newOffice);
                            // Office update for study-related records
                            UpdateBatchStudies(conn, tran, studyClause, newOffice);
                            // Results are selected by study, so studyClause must cover every study
                            // of the moved patients.
                            UpdateBatchResults(conn, tran, studyClause);
                            tran.Commit();

                        }
                        catch (Exception e)
                        {
                            tran.Rollback();
                            // Rethrown after the rollback so the outer handler reports it.
                            throw e;
                        }
                        finally
                        {
                            conn.Close();
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                string emailMessage;
                var errorHelper = new ErrorReportingHelper(connectionString);
                errorHelper.WriteExceptionToTraceAndEmailAdmins(ex, EmailSubject, out emailMessage);
            }

        }

        /// <summary>
        /// Gets a list of study keys stored as a SQL set clause from the list of patients.
        /// </summary>
        /// <param name="patientClause">List of patients stored as a SQL set clause </param>
        /// <returns>List of studies eligible for updating, stored as a SQL set clause</returns>
        private string GetStudyClause(string patientClause)
        {
            var studyKeys = new List<int>();
            var studiesSql = @"SELECT DISTINCT Study 
FROM Study S
WHERE Patient in (" + patientClause + ")";

            try
            {
                using (var reader = CommonDb.ExecuteReader(connectionString, studiesSql))
                {
                    while (reader.Read())
                    {
                        studyKeys.Add((int)reader["Study"]);
                    }
                }
            }
            catch (Exception ex)
            {
                string emailMessage;
                var errorHelper = new ErrorReportingHelper(connectionString);
                errorHelper.WriteExceptionToTraceAndEmailAdmins(ex, EmailSubject, out emailMessage);
                studyKeys.Clear();
            }
            // After an error, this returns no keys, even if some were read before it happened.
            return string.Join(",", studyKeys);

        }

        /// <summary>
        /// Updates (as batch) a set of records in a given table with a new office
        /// based on a list of patients.
        /// </summary>
        /// <param name="conn">Database connection.</param>
        /// <param name="tran">Database transaction.</param>
        /// <param name="tableName">Table name to update</param>
        /// <param name="patientClause">List of patients whose records need to be updated</param>
        /// <param name="newOffice">New office</param>
        private void UpdateBatchOffice(IDbConnection conn, IDbTransaction tran,
            string tableName, string patientClause, int newOffice)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tran;
                // tableName is concatenated into the SQL, and the table must have both Office and
                // Patient columns.
                cmd.CommandText = @"UPDATE " + tableName +
                    string.Format(@"   SET Office = {0}", newOffice) +
                    @" WHERE Patient in (" + patientClause + ")";

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates (as batch) a set of studies with a new office.
        /// </summary>
        /// <param name="conn">Database connection.</param>
        /// <param name="tran">Database transaction.</param>
        /// <param name="studyClause">List of studies stored as a SQL set clause</param>
        /// <param name="newOffice">New office</param>
        private void UpdateBatchStudies(IDbConnection conn, IDbTransaction tran, 
            string studyClause, int newOffice)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tran;
                // Along with the office change, the study's review and interpreter pool
                // assignments are cleared so none carry over from the old office.
                cmd.CommandText = @"UPDATE Study" +
                    string.Format(@"   SET Office = {0}", newOffice) +
                    @"     , InterpreterPool = NULL 
     , Review = NULL 
 WHERE Study in (" + studyClause + ")";

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates (as batch) a set of results, clearing their pool and review assignments.
        /// </summary>
        /// <param name="conn">Database connection.</param>
        /// <param name="tran">Database transaction.</param>
        /// <param name="studyClause">List of studies stored as a SQL set clause</param>
        private void UpdateBatchResults(IDbConnection conn, IDbTransaction tran, string studyClause)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tran;
                // Result rows get no office change here; only their pool and review assignments
                // are cleared.
                cmd.CommandText = @"UPDATE Result 
   SET InterpreterPool = NULL 
     , Review = NULL 
 WHERE Study in (" + studyClause + ")";

                cmd.ExecuteNonQuery();
            }
        }
    }
}
