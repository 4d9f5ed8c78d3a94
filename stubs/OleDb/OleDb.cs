// Stand-in for System.Data.OleDb and the Jet engine behind it, which Mono does not have (its OleDb
// throws NotImplementedException). Compiled into the program, these types take precedence over
// System.Data's (warning CS0436). Only the members that the program calls are here. They hand on
// to SQLite through Mono.Data.Sqlite: the file named by "Data Source=" in the Jet connection string
// is an SQLite database, '?' parameters are bound by position, and database errors become
// OleDbException. The Jet password in the connection string is not used.
using System.Collections.Generic;
using System.Globalization;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public sealed class OleDbConnection : IDisposable
	{
		private readonly SqliteConnection mConn;

		public OleDbConnection(string connectionString)
		{
			mConn = new SqliteConnection("Data Source=" + DataSourcePath(connectionString) + ";FailIfMissing=True");
		}

		/// <summary>
		/// The file named by "Data Source=" in a Jet connection string; backslashes there are
		/// Windows separators.
		/// </summary>
		internal static string DataSourcePath(string connectionString)
		{
			foreach (string part in connectionString.Split(';'))
			{
				string[] pair = part.Split(new char[] { '=' }, 2);
				if (pair.Length == 2 && pair[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
				{
					return pair[1].Trim().Replace('\\', '/');
				}
			}
			throw new ArgumentException("Data Source がありません。", "connectionString");
		}

		public ConnectionState State
		{
			get { return mConn.State; }
		}

		internal SqliteConnection Inner
		{
			get { return mConn; }
		}

		public void Open()
		{
			OleDbException.Wrap(delegate { mConn.Open(); return 0; });
		}

		public void Close()
		{
			mConn.Close();
		}

		public OleDbCommand CreateCommand()
		{
			OleDbCommand command = new OleDbCommand();
			command.Connection = this;
			return command;
		}

		public OleDbTransaction BeginTransaction()
		{
			return new OleDbTransaction(OleDbException.Wrap(delegate { return mConn.BeginTransaction(); }));
		}

		public void Dispose()
		{
			mConn.Dispose();
		}
	}

	public sealed class OleDbCommand : IDisposable
	{
		private readonly SqliteCommand mCommand = new SqliteCommand();
		private readonly OleDbParameterCollection mParameters;
		private OleDbConnection mConnection;
		private OleDbTransaction mTransaction;

		internal OleDbCommand()
		{
			mParameters = new OleDbParameterCollection(mCommand);
		}

		public string CommandText
		{
			get { return mCommand.CommandText; }
			set { mCommand.CommandText = value; }
		}

		public OleDbConnection Connection
		{
			get { return mConnection; }
			set
			{
				mConnection = value;
				mCommand.Connection = value == null ? null : value.Inner;
			}
		}

		public OleDbTransaction Transaction
		{
			get { return mTransaction; }
			set
			{
				mTransaction = value;
				mCommand.Transaction = value == null ? null : value.Inner;
			}
		}

		public OleDbParameterCollection Parameters
		{
			get { return mParameters; }
		}

		public int ExecuteNonQuery()
		{
			return OleDbException.Wrap(delegate { return mCommand.ExecuteNonQuery(); });
		}

		public OleDbDataReader ExecuteReader()
		{
			return OleDbException.Wrap(delegate { return new OleDbDataReader(mCommand.ExecuteReader()); });
		}

		public void Dispose()
		{
			mCommand.Dispose();
		}
	}

	public sealed class OleDbParameterCollection
	{
		private readonly SqliteCommand mCommand;

		internal OleDbParameterCollection(SqliteCommand command)
		{
			mCommand = command;
		}

		/// <summary>
		/// The name is not used: OleDb binds '?' parameters in the order they are added.
		/// </summary>
		public void AddWithValue(string parameterName, object value)
		{
			SqliteParameter parameter = new SqliteParameter();
			parameter.Value = value ?? DBNull.Value;
			mCommand.Parameters.Add(parameter);
		}
	}

	/// <summary>
	/// The rows are read when the command runs, so that a reader left open holds no SQLite lock
	/// (Jet lets other connections write meanwhile).
	/// </summary>
	public sealed class OleDbDataReader : IDisposable
	{
		// The forms in which the program writes dates and times.
		private static readonly string[] DateFormats = { "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd", "HH:mm:ss", "H:mm" };

		private readonly List<object[]> mRows = new List<object[]>();
		private int mCurrent = -1;

		internal OleDbDataReader(SqliteDataReader reader)
		{
			using (reader)
			{
				while (reader.Read())
				{
					object[] row = new object[reader.FieldCount];
					reader.GetValues(row);
					mRows.Add(row);
				}
			}
		}

		public bool Read()
		{
			return ++mCurrent < mRows.Count;
		}

		public bool IsDBNull(int i)
		{
			return mRows[mCurrent][i] is DBNull;
		}

		/// <summary>
		/// Like OleDb, a null or a value that is not text throws InvalidCastException.
		/// </summary>
		public string GetString(int i)
		{
			return (string)mRows[mCurrent][i];
		}

		public DateTime GetDateTime(int i)
		{
			object value = mRows[mCurrent][i];
			if (value is DateTime)
			{
				return (DateTime)value;
			}
			return DateTime.ParseExact(((string)value).Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
		}

		public void Close()
		{
		}

		public void Dispose()
		{
		}
	}

	public sealed class OleDbTransaction
	{
		private readonly SqliteTransaction mTransaction;

		internal OleDbTransaction(SqliteTransaction transaction)
		{
			mTransaction = transaction;
		}

		internal SqliteTransaction Inner
		{
			get { return mTransaction; }
		}

		public void Commit()
		{
			OleDbException.Wrap(delegate { mTransaction.Commit(); return 0; });
		}

		public void Rollback()
		{
			OleDbException.Wrap(delegate { mTransaction.Rollback(); return 0; });
		}
	}

	public sealed class OleDbException : Exception
	{
		internal OleDbException(string message, Exception inner) : base(message, inner)
		{
		}

		/// <summary>
		/// Runs a database call and reports its errors as OleDbException.
		/// </summary>
		internal static T Wrap<T>(Func<T> call)
		{
			try
			{
				return call();
			}
			catch (SqliteException e)
			{
				throw new OleDbException(e.Message, e);
			}
		}
	}
}
