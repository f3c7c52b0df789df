using System;
using System.IO;
using Dradelor.Extensions.Common;
using Dradelor.Extensions.Common.Dashboard;
using Xunit;

namespace Server.Tests
{
    public class ActionsExtensionsTests
    {
        /// <summary>
        /// A dashboard request's period and filter values are parsed, and dates are formatted
        /// with the DateFormat setting or the default date and time format.
        /// </summary>
        [Fact]
        public void DashboardValuesAreParsedAndDatesFormatted()
        {
            Assert.Equal(PeriodEnum._3Month, PeriodHelper.ParsePeriodFilterValue("2003"));
            Assert.Equal(PeriodEnum.AllTime, PeriodHelper.ParsePeriodFilterValue("2004"));
            Assert.Equal(PeriodEnum.AllTime, PeriodHelper.ParsePeriodFilterValue("soon"));
            Assert.Equal(12, FilterValueHelper.ParseFilterValue("12"));
            Assert.Null(FilterValueHelper.ParseFilterValue("-4"));
            Assert.Null(FilterValueHelper.ParseFilterValue("99999999999"));

            var date = new DateTime(2024, 3, 5, 14, 30, 0);
            Assert.Equal("2024-03-05", date.GetFormattedDate());
            Assert.Equal(date.ToString("dd/MMM/yyyy HH:mm:ss"), date.GetFormattedDateTime());
        }

        /// <summary>
        /// The compliance filters split patients on their average minutes of use a night: under
        /// 240 for less than four hours, 240 or more for each AHI band.
        /// </summary>
        [Fact]
        public void ComplianceFiltersSplitPatientsAtAnAverageOfFourHours()
        {
            var user = new DashboardUser(7, 1, "administrator");
            Func<PatientWidgetFilterEnum, string> sql = filter =>
                DashboardSqlHelper.GetFilteredPatientsTempTableDeclaration(filter, user, null, null, PeriodEnum.AllTime, null);

            Assert.Contains("HAVING AVG(UsageMinutes) < 240", sql(PatientWidgetFilterEnum.Compliance_LessThanFourHours));
            foreach (var filter in new[] { PatientWidgetFilterEnum.Compliance_AverageAHILessThanHalf,
                PatientWidgetFilterEnum.Compliance_AverageAHIGreaterThanHalf, PatientWidgetFilterEnum.Compliance_AverageAHILessThanTen })
            {
                Assert.Contains("HAVING AVG(UsageMinutes) >= 240 AND AVG(AHI)", sql(filter));
            }
        }

        /// <summary>
        /// The connection is a SQL Server one, unopened, on the connectionString setting (read in
        /// a domain whose configuration names a SQL Server).
        /// </summary>
        [Fact]
        public void ConnectionIsBuiltOnTheConnectionStringSetting()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var domain = AppDomain.CreateDomain("SqlClient", null, new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = Path.Combine(folder, "Actions.SqlClient.config") });
            try
            {
                domain.DoCallBack(BuildConnection);
                Assert.Equal("SqlConnection 127.0.0.1 CloudPAT Closed", domain.GetData("connection"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void BuildConnection()
        {
            using (var connection = DbConnectionBuilder.GetNew())
            {
                AppDomain.CurrentDomain.SetData("connection", connection.GetType().Name + " " + connection.DataSource + " " + connection.Database + " " + connection.State);
            }
        }
    }
}
