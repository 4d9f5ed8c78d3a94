// Stand-in for JRO (Jet and Replication Objects), which can't be had here. CompactDatabase
// compacts the SQLite file behind the source Jet connection string into a new file named by the
// destination one (SQLite's VACUUM INTO), through the OleDb stand-in.
using System.Data.OleDb;

namespace JRO
{
	public class JetEngineClass
	{
		public virtual void CompactDatabase(string SourceConnection, string Destconnection)
		{
			using (OleDbConnection connection = new OleDbConnection(SourceConnection))
			{
				connection.Open();
				using (OleDbCommand command = connection.CreateCommand())
				{
					command.CommandText = "VACUUM INTO ?";
					command.Parameters.AddWithValue("@destination", OleDbConnection.DataSourcePath(Destconnection));
					command.ExecuteNonQuery();
				}
			}
		}
	}
}
