/*
 * Maps period and patient widget filter values to display labels, which come from each member's
 * Display attribute or, failing that, from the member name. The static constructor builds both
 * lookup tables once by reflection. The GetDisplayName extensions then only read them. The widget
 * filter version also fills a {0} placeholder with a custom value. The two enums list the period
 * choices and widget filters the dashboard offers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Dradelor.Extensions.Common.Dashboard
{
    public static class DisplayNameHelper
    {
        /// <summary>
        /// Both tables are filled once by the static constructor and only read afterwards, so
        /// lookups need no locking.
        /// </summary>
        private static readonly Dictionary<PeriodEnum, string> _periods;
        private static readonly Dictionary<PatientWidgetFilterEnum, string> _widgetFilters;

        static DisplayNameHelper()
        {
            PrepareEnumDisplayNames<PeriodEnum>(out _periods);
            PrepareEnumDisplayNames<PatientWidgetFilterEnum>(out _widgetFilters);
        }

        /// <summary>
        /// Walks every value of TEnum and records its Display name, or its member name when the
        /// attribute is absent.
        /// </summary>
        private static void PrepareEnumDisplayNames<TEnum>(out Dictionary<TEnum, string> enumNames)
        {
            enumNames = new Dictionary<TEnum, string>();
            Type enumType = typeof(TEnum);
            var enumValues = Enum.GetValues(enumType);

            foreach (var enumValue in enumValues)
            {
                // Enum.GetValues returns aliased values such as 1 once per member. Enum.GetName
                // picks one of those names. The aliases carry the same labels as the members they
                // alias, so the result is the same either way.
                var enumMemberInfo = enumType.GetMember(Enum.GetName(enumType, enumValue)).First();
                var displayAttribute = (DisplayAttribute)enumMemberInfo.GetCustomAttributes(typeof(DisplayAttribute), false).FirstOrDefault();

                string enumValueDisplayName = displayAttribute?.Name ?? enumMemberInfo.Name;
                // The indexer overwrites entries for repeated values instead of throwing, as Add
                // would.
                enumNames[(TEnum) enumValue] = enumValueDisplayName;
            }
        }

        public static string GetDisplayName(this PeriodEnum period)
        {
            // Every defined value has an entry. A value cast from an undefined number throws
            // KeyNotFoundException.
            return _periods[period];
        }

        public static string GetDisplayName(this PatientWidgetFilterEnum widgetFilter, string customFilter = null)
        {
            string widgetFilterDisplayName = _widgetFilters[widgetFilter];
            // With SpecificSleepApneaCriteria_Less, "15" gives "WP AHI Less than 15", while null
            // or "" gives "WP AHI Less than ?".
            if (string.IsNullOrEmpty(customFilter))
            {
                customFilter = "?";
            }

            // Labels without a placeholder come back unchanged, so any filter can pass through
            // here.
            widgetFilterDisplayName = string.Format(widgetFilterDisplayName, customFilter);

            return widgetFilterDisplayName;
        }
    }

    /// <summary>
    /// Values are grouped by thousands: 1000 plus weeks, 2000 plus months, and 3000 plus days after
    /// ablation. For example, _3Month is 2003 and AllTime is 1.
    /// </summary>
    public enum PeriodEnum
    {
        [Display(Name = "All time")]
        AllTime = 1,

        [Display(Name = "1 week")]
        _1Week = 1000 + 1,

        [Display(Name = "2 weeks")]
        _2Week = 1000 + 2,

        [Display(Name = "1 month")]
        _1Month = 2000 + 1,

        [Display(Name = "3 months")]
        _3Month = 2000 + 3,

        [Display(Name = "6 months")]
        _6Month = 2000 + 6,

        [Display(Name = "12 months")]
        _12Month = 2000 + 12,

        [Display(Name = "24 months")]
        _24Month = 2000 + 24,

        [Display(Name = "36 months")]
        _36Month = 2000 + 36,

        [Display(Name = "30d post ablation")]
        _30DayPostAblation = 3000 + 30,

        [Display(Name = "90d post ablation")]
        _90DayPostAblation = 3000 + 90,

        [Display(Name = "180d post ablation")]
        _180DayPostAblation = 3000 + 180,
    }

    public enum PatientWidgetFilterEnum
    {
        /// <summary>
        /// All has no Display attribute, so its label falls back to the name "All".
        /// </summary>
        All = 0,
        [Display(Name = "< 4h of use/night")]
        Compliance_LessThanFourHours = 1,
        [Display(Name = "AHI reduction < 50%")]
        Compliance_AverageAHILessThanHalf = 2,
        [Display(Name = "AHI reduction >= 50%")]
        Compliance_AverageAHIGreaterThanHalf = 3,
        [Display(Name = "AHI < 10")]
        Compliance_AverageAHILessThanTen = 4,
        [Display(Name = "No Apnea")]
        SeverityPrevalence_No = 5,
        [Display(Name = "Mild Apnea")]
        SeverityPrevalence_Mild = 6,
        [Display(Name = "Moderate Apnea")]
        SeverityPrevalence_Moderate = 7,
        [Display(Name = "Severe Apnea")]
        SeverityPrevalence_Severe = 8,
        [Display(Name = "Report not ready")]
        SpecificSleepApneaCriteria_ReportNotReady = 9,
        [Display(Name = "WP AHI Less than {0}")]
        SpecificSleepApneaCriteria_Less = 10,
        [Display(Name = "WP AHI Greater or equal to {0}")]
        SpecificSleepApneaCriteria_GreaterOrEqual = 11,
        [Display(Name = "Patients checked in")]
        PatientsCarePathway_PatientsCheckedIn = 12,
        [Display(Name = "WP assigned")]
        PatientsCarePathway_InitWithWp = 13,
        [Display(Name = "WP not assigned")]
        PatientsCarePathway_NotInitWithWp = 14,
        [Display(Name = "Tested with WP")]
        PatientsCarePathway_TestedWithWp = 15,
        [Display(Name = "Not Tested with WP")]
        PatientsCarePathway_NotTestedWithWp = 16,
        [Display(Name = "WP Study Failed")]
        PatientsCarePathway_WPStudyFailed = 17,
        [Display(Name = "Apnea positive")]
        PatientsCarePathway_FoundToHaveSdb = 18,
        [Display(Name = "Apnea negative")]
        PatientsCarePathway_NegativeApnea = 19,
        [Display(Name = "Report not ready")]
        PatientsCarePathway_ReportNotReady = 20,
        [Display(Name = "Tx set up")]
        PatientsCarePathway_FinishedThreeMonthProgram = 21,
        [Display(Name = "Tx not set up")]
        PatientsCarePathway_TxNotSetup = 22,
        [Display(Name = "CPAP compliance")]
        PatientsCarePathway_CpapCompliance = 23,
        [Display(Name = "CPAP Inactive")]
        PatientsCarePathway_ComplianceInactive = 24,
        [Display(Name = "CPAP under 30 days")]
        PatientsCarePathway_Under30Days = 25,
        [Display(Name = "CPAP not complying")]
        PatientsCarePathway_NotComplying = 26,
        [Display(Name = "Residual AHI<=10")]
        PatientsCarePathway_ResidualAhiLessThanTen = 27,
        [Display(Name = "Residual AHI>10")]
        PatientsCarePathway_ResidualAhiGreaterThanTen = 28,
        // Names the patient search uses for the widgets that offer the non-compliance e-mail.
        [Display(Name = "< 4h of use/night")]
        PatientsNotInCompliance = Compliance_LessThanFourHours,
        /// <summary>
        /// These last members equal existing values (1, 26, 25). They are extra names for the same
        /// values, not new filters.
        /// </summary>
        [Display(Name = "CPAP not complying")]
        PatientsNotInComplianceWithProviderPrefix = PatientsCarePathway_NotComplying,
        [Display(Name = "CPAP under 30 days")]
        NewPatients = PatientsCarePathway_Under30Days
    }
}
