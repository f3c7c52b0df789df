/*
 * Validates an office IP range before save. The dotted display fields are converted with IP2Long
 * into the numeric IPRange and IPRangeTo fields, and a To address below the From address is
 * rejected with an error on the To field. Base validation runs first, and its failure stops
 * everything.
 */
using System;

using WAFdbComponents;

using Dradelor.CloudPAT.Utils.Utils;


namespace Dradelor.CloudPAT.Utils.Rules
{
	/// <summary>
	/// Business rules class for office IP mask
	/// </summary>
	/// 
	internal class OfficeIPMaskDetailsRules : BusinessRulesBase
	{
		public override Boolean IsValid( ref dbRecord record, Boolean fieldsAreValid )
		{
			if ( !base.IsValid( ref record, fieldsAreValid ) )
				return false;

			long rangeFrom = 0;
			long rangeTo = 0;
		    // Both values stay 0 unless a display field changed, so an unchanged record skips the
		    // order check; when only one field changed, both are still converted from their
		    // current values.
		    if (record.Fields["IPRangeDisplay"].IsModified() || record.Fields["IPRangeToDisplay"].IsModified())
		    {
				rangeFrom = string.IsNullOrEmpty( record.Fields["IPRangeDisplay"].Value ) ? 0 : Utils.IPAddress.IP2Long( record.Fields["IPRangeDisplay"].Value );
				rangeTo = string.IsNullOrEmpty( record.Fields["IPRangeToDisplay"].Value ) ? 0 : Utils.IPAddress.IP2Long( record.Fields["IPRangeToDisplay"].Value );
		    }

			// errors on one of the fields
			if ( rangeFrom > rangeTo && rangeTo > 0)
			{
                record.Fields["IPRangeToDisplay"].ErrorText = "IP Range To cannot be smaller than IP Range From.";
                return false;
			}

			// set Long IP fields
			if ( record.Fields["IPRangeDisplay"].IsModified() )
			{
				// An empty From leaves the stored IPRange unchanged, whereas an empty To below
				// clears IPRangeTo.
				if ( !string.IsNullOrEmpty( record.Fields["IPRangeDisplay"].Value ) )
				{
					record.Fields["IPRange"].Value = rangeFrom.ToString();
				}

				// keep display so that there won't be rounding
				record.Fields["IPRangeDisplay"].Value = record.Fields["IPRangeDisplay"].OriginalValue;
			}
			
			if ( record.Fields["IPRangeToDisplay"].IsModified() )
			{
				if ( string.IsNullOrEmpty( record.Fields["IPRangeToDisplay"].Value ) )
					record.Fields["IPRangeTo"].Value = string.Empty;
				else
				{
					record.Fields["IPRangeTo"].Value = Utils.IPAddress.IP2Long(record.Fields["IPRangeToDisplay"].Value).ToString();
				}

				// keep display so that there won't be rounding
				record.Fields["IPRangeToDisplay"].Value = record.Fields["IPRangeToDisplay"].OriginalValue;
			}
			return true;
		}
	}
}
