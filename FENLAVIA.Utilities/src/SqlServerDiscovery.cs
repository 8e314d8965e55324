/*
 * Lists the SQL Server instances visible on the network through SqlDataSourceEnumerator, giving
 * "server\instance" for a named instance or the bare server name for a default one. Any
 * enumeration failure is swallowed, and whatever was collected up to then is returned, possibly an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sql;

namespace FENLAVIA.Utilities;
public static class SqlServerDiscovery
{
	public static List<string> DiscoverSqlServerInstances()
	{
		var sqlInstances = new List<string>();
		
		try
		{
			var rows = SqlDataSourceEnumerator.Instance.GetDataSources().Rows;
			foreach (DataRow row in rows)
			{
				string serverName = row["ServerName"]?.ToString() ?? string.Empty;
				string instanceName = row["InstanceName"]?.ToString() ?? string.Empty;
				
				string fullInstanceName = string.IsNullOrEmpty(instanceName) ? serverName : $"{serverName}\\{instanceName}";
				sqlInstances.Add(fullInstanceName);
			}
		}
		catch (Exception)
		{
		}
		
		return sqlInstances;
	}
}
