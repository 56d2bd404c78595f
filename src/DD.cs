/*
 * Drops a user table by name if one exists. The name travels as a parameter, and the schema and
 * table are wrapped in QUOTENAME inside dynamic SQL. Returns true unless the command fails.
 */
using System;
using System.Data.SqlClient;

namespace EvvoRix {
	public static class dd {
		
		public static bool DropTable(string name) {
			string query = "IF OBJECT_ID(@name, N'U') IS NOT NULL BEGIN"
				+ " DECLARE @sql nvarchar(max) = N'DROP TABLE ' + QUOTENAME(OBJECT_SCHEMA_NAME(OBJECT_ID(@name, N'U')))"
				+ " + N'.' + QUOTENAME(OBJECT_NAME(OBJECT_ID(@name, N'U')));"
				+ " EXEC(@sql) END";
			return db.conn.ExecWithParam(query, new SqlParameter("@name", (object)name ?? DBNull.Value)) >= 0;
		}
	}
}
