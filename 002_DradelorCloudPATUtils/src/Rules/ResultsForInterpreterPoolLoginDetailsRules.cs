/*
 * Leaves the display decision entirely to the base business rules, changing nothing on the record.
 */
using WAFdbComponents;


namespace Dradelor.CloudPAT.Utils.Rules
{
	public class ResultsForInterpreterPoolLoginDetailsRules : BusinessRulesBase
	{
		public override CanDisplayEnum CanDisplay( ref dbRecord Record )
		{
			return base.CanDisplay( ref Record );
		}
	}
}
