using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Rules
{
	public class ResultStatusSearchAJAXRules: SearchRulesBase
	{
		/// <summary>
		/// Limits results to New or WaitingForDispatch statuses; with a numeric _ip, rows of that
		/// interpreter pool are also included.
		/// </summary>
		public override CanExecuteEnum CanExecute( ref dbFind Find )
		{
			string ipStrPky = CommonWeb.RequestItemAll( "_ip" );
			int ipPky;

			// get all "New" results (StatusPky=1), or those waiting to be dispatched (StatusPky=3) from either any IP
			// or our IP 
		    if (!string.IsNullOrEmpty(ipStrPky) && int.TryParse(ipStrPky, out ipPky))
		    {
		        // The OR has no parentheses, so the pool match is added beside the status list,
		        // not inside it.
		        Find.AdditionalWhereClause = "ResultStatus.ResultStatus IN (" + (int)KnownResultStatus.New + "," + (int)KnownResultStatus.WaitingForDispatch+ ") OR ResultStatus.InterpreterPool = " + ipStrPky;
		    }
		    else
		    {
		        Find.AdditionalWhereClause = "ResultStatus.ResultStatus IN (" + (int)KnownResultStatus.New + "," + (int)KnownResultStatus.WaitingForDispatch+ ")";
		    }

		    return base.CanExecute( ref Find );
		}
	}
}
