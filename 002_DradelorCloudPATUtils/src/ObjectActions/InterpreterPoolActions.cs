using System;
using System.Data.SqlClient;
using WAFdbComponents;
using CommonObjects;



namespace Dradelor.CloudPAT.Utils.ObjectActions
{
	/// <summary>
	/// Decides which logins may see interpreter pools.
	/// </summary>
	public class InterpreterPoolActions
	{
		public static bool CanSeePools(ref dbFind find)
		{
			return CanSeePools(find.ConnectionString, find.Profile["ROLE_NAME"], find.Profile["LOGIN"]);
		}

		/// <summary>
		/// Administrators always pass and any role other than specialist always fails. A specialist
		/// passes only if they belong to at least one pool. The role test ignores case, and a null
		/// roleName throws.
		/// </summary>
		public static bool CanSeePools(string connectionString, string roleName, string login)
		{			
			//administrator can see all pools
			if (roleName.ToLower() == "administrator")
			{
				return true;
			}
			//only Specialist can normally be assigned to a batch, so let us check if this is a specialist
			if (roleName.ToLower() != "specialist")
			{
				return false;
			}

			var sql = @"SELECT COUNT(1)
					  FROM InterpreterPoolLogin
					 WHERE Login = " + CommonDb.PrepSQLIntNull(login);

			int count = (int)CommonDb.ExecuteScalar(connectionString, sql);

			return count != 0;

		}

		/// <summary>
		/// Same role rules as CanSeePools, but a specialist passes only if they manage at least one
		/// pool.
		/// </summary>
		public static bool IsAnyPoolManager(string connectionString, string roleName, string login)
		{
			//administrator can see all pools
			if (roleName.ToLower() == "administrator")
			{
				return true;
			}
			//only Specialist can normally be assigned to a batch, so let us check if this is a specialist
			if (roleName.ToLower() != "specialist")
			{
				return false;
			}

			var sql = @"SELECT COUNT(1)
					  FROM InterpreterPoolLogin
					 WHERE Login = " + CommonDb.PrepSQLIntNull(login) + @" AND IsPoolManager = 1";

			int count = (int)CommonDb.ExecuteScalar(connectionString, sql);

			return count != 0;
		}

		
	}
}
