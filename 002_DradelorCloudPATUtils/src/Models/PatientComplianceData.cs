using System;
using System.Configuration;
using System.Globalization;
using Dradelor.CloudPAT.Utils.DataAccess;

namespace Dradelor.CloudPAT.Utils.Models
{
    /// <summary>
    /// The daily therapy data of one patient in PatientCompliance (one row a date), on the
    /// "connectionString" database.
    /// </summary>
    public class PatientComplianceData
    {
        private readonly string connectionString = ConfigurationManager.AppSettings["connectionString"];
        private readonly string patient;

        /// <summary>
        /// Reads the patient's last compliance date.
        /// </summary>
        public PatientComplianceData(string patient)
        {
            this.patient = patient;
            var lastDate = ParameterizedSql.ExecuteScalar(connectionString,
                "SELECT TOP(1) [Date] FROM PatientCompliance WHERE Patient = @Patient ORDER BY [Date] DESC", "@Patient", int.Parse(patient));
            HasComplianceData = lastDate != null && !(lastDate is DBNull);
            LastComplianceDate = HasComplianceData ? Convert.ToDateTime(lastDate) : default(DateTime);
        }

        public PatientComplianceData(string patient, DateTime lastComplianceDate, bool hasComplianceData)
        {
            this.patient = patient;
            LastComplianceDate = lastComplianceDate;
            HasComplianceData = hasComplianceData;
        }

        public bool HasComplianceData { get; private set; }
        public DateTime LastComplianceDate { get; private set; }
        public DateTime StartOf30DayPeriod { get; private set; }

        /// <summary>
        /// Days of the 30-day period with at least 4 hours of use; "N/A" unless all 30 days have
        /// a row.
        /// </summary>
        public string DaysOver4HoursLast30Days { get; private set; }

        /// <summary>
        /// Average hours of use a day in the 30-day period, one decimal.
        /// </summary>
        public string AvgUsageHoursLast30Days { get; private set; }

        /// <summary>
        /// Fills the metrics of the 30 days that end on the last compliance date.
        /// </summary>
        public void LoadComplianceMetrics()
        {
            StartOf30DayPeriod = LastComplianceDate.Date.AddDays(-29);
            var metrics = ParameterizedSql.ExecuteTable(connectionString,
                @"SELECT COUNT(DISTINCT [Date]) AS Days
     , SUM(CASE WHEN UsageMinutes >= 240 THEN 1 ELSE 0 END) AS DaysOver4Hours
     , AVG(CAST(ISNULL(UsageMinutes, 0) AS FLOAT)) / 60 AS AvgUsageHours
  FROM PatientCompliance
 WHERE Patient = @Patient AND [Date] >= @From AND [Date] <= @To",
                "@Patient", int.Parse(patient), "@From", StartOf30DayPeriod, "@To", LastComplianceDate.Date).Rows[0];
            var days = metrics["Days"] is DBNull ? 0 : Convert.ToInt32(metrics["Days"]);
            DaysOver4HoursLast30Days = days < 30 ? "N/A" : Convert.ToInt32(metrics["DaysOver4Hours"]).ToString(CultureInfo.InvariantCulture);
            AvgUsageHoursLast30Days = metrics["AvgUsageHours"] is DBNull ? "0.0" : Convert.ToDouble(metrics["AvgUsageHours"]).ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds a row without data for each date after the last compliance date and before
        /// nextDate, so days without use are stored as such.
        /// </summary>
        public void CompleteEmptyRecords(DateTime nextDate)
        {
            if (!HasComplianceData)
            {
                return;
            }
            for (var date = LastComplianceDate.Date.AddDays(1); date < nextDate.Date; date = date.AddDays(1))
            {
                Insert(date, null, null, null, null, null, null, null, null);
            }
        }

        /// <summary>
        /// Stores the day's data, replacing a row of the same date.
        /// </summary>
        public void Insert(DateTime date, float? ahi, float? autoCpapMeanPressure, float? averageCPAPDevicePressureLTE90, float? blowerTimeDuration,
            float? clearAirwayApnea, float? largeLeakMinutes, float? periodicBreathingMinutes, long? usageMinutes)
        {
            ParameterizedSql.ExecuteNonQuery(connectionString,
                @"IF EXISTS (SELECT 1 FROM PatientCompliance WHERE Patient = @Patient AND [Date] = @Date)
    UPDATE PatientCompliance
       SET AHI = @AHI, AutoCpapMeanPressure = @AutoCpapMeanPressure, AverageCPAPDevicePressureLTE90 = @AverageCPAPDevicePressureLTE90
         , BlowerTimeDuration = @BlowerTimeDuration, ClearAirwayApnea = @ClearAirwayApnea, LargeLeakMinutes = @LargeLeakMinutes
         , PeriodicBreathingMinutes = @PeriodicBreathingMinutes, UsageMinutes = @UsageMinutes, LastModifiedDate = GETDATE()
     WHERE Patient = @Patient AND [Date] = @Date
ELSE
    INSERT INTO PatientCompliance (Patient, [Date], AHI, AutoCpapMeanPressure, AverageCPAPDevicePressureLTE90, BlowerTimeDuration
         , ClearAirwayApnea, LargeLeakMinutes, PeriodicBreathingMinutes, UsageMinutes, CreateDate, LastModifiedDate)
    VALUES (@Patient, @Date, @AHI, @AutoCpapMeanPressure, @AverageCPAPDevicePressureLTE90, @BlowerTimeDuration
         , @ClearAirwayApnea, @LargeLeakMinutes, @PeriodicBreathingMinutes, @UsageMinutes, GETDATE(), GETDATE())",
                "@Patient", int.Parse(patient), "@Date", date.Date, "@AHI", ahi, "@AutoCpapMeanPressure", autoCpapMeanPressure,
                "@AverageCPAPDevicePressureLTE90", averageCPAPDevicePressureLTE90, "@BlowerTimeDuration", blowerTimeDuration,
                "@ClearAirwayApnea", clearAirwayApnea, "@LargeLeakMinutes", largeLeakMinutes, "@PeriodicBreathingMinutes", periodicBreathingMinutes,
                "@UsageMinutes", usageMinutes);
            if (!HasComplianceData || date.Date > LastComplianceDate)
            {
                LastComplianceDate = date.Date;
                HasComplianceData = true;
            }
        }

        /// <summary>
        /// Marks the device inactive when its last data (or last connection) is older than the
        /// 'Philips Respironics Max Number of Inactive Days' system value, active otherwise.
        /// </summary>
        public void UpdateIsDMEActive()
        {
            ParameterizedSql.ExecuteNonQuery(connectionString,
                @"UPDATE Patient
   SET IsDMEActive = CASE WHEN DATEDIFF(DAY, ISNULL((SELECT TOP(1) [Date] FROM PatientCompliance WHERE Patient = @Patient ORDER BY [Date] DESC), DMEDeviceLastConnectionDate), GETDATE())
                          > (SELECT TOP(1) CAST(ItemValue AS INT) FROM SystemValue WHERE ItemName = 'Philips Respironics Max Number of Inactive Days')
                          THEN 0 ELSE 1 END
 WHERE Patient = @Patient",
                "@Patient", int.Parse(patient));
        }
    }
}
