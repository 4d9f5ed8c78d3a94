/*
 * Runs SQL through one OleDb connection and one command created from it, with an optional
 * transaction. BeginTransaction attaches the transaction to that shared command, so later Execute
 * and RecordCheck calls run inside it until Commit or Rollback, and both of those also close the
 * connection. When a query throws OleDbException, the error goes to
 * DSetupMgr.Instance.ErrorExitSystem, which shows it and asks the application to exit.
 */
using System;
using System.Data;
using System.Data.OleDb;
using Microsoft.Win32;

namespace Downloader.Core
{
	/// <summary>
	/// DDataBaseExecutor の概要の説明です。
	/// </summary>
    public sealed class DDataBaseExecutor : IDisposable
	{
		//正常処理の終了状態
		public enum RECORD_STATUS
		{
			/// <summary>
			/// UNEXIST has the same value as INSERT, so the two compare equal and a switch cannot
			/// hold separate cases for them.
			/// </summary>
			INSERT = 0,  //挿入
			UPDATE,        //更新
			OTHER, //上記以外
			UNEXIST = INSERT  //レコードなし（INSERT と同じ）
		}

		//OleDb データベースへの接続オブジェクト
		private OleDbConnection mConn = null;

		public System.Data.OleDb.OleDbConnection Connection
		{
			get { return mConn; }
		}


		//OleDb DB 接続オブジェクト
		private OleDbCommand mCommand = null;

		//OleDb トランザクションオブジェクト
		private OleDbTransaction mTrans = null;

        /// <summary>
        /// The command is created once here and reused by every later call; a null connection
        /// throws, so after construction mCommand is never null.
        /// </summary>
        public DDataBaseExecutor(OleDbConnection con)
        {
            if (con != null)
            {
                mConn = con;
                mCommand = mConn.CreateCommand();
            }
            else
            {
                throw new ArgumentNullException("con", "OleDbConnectionがnullです。");
            }
        }

		/// <summary>
		/// IDisposableのDispose()メソッド
		/// データベース接続を解放する
		/// </summary>
		void IDisposable.Dispose()
		{
            if ((mConn != null) && (mConn.State == ConnectionState.Open))
            {
                mConn.Close();
            }
		}

        /// <summary>
        /// OleDbConnection.BeginTransaction needs an open connection; setting the transaction on
        /// the shared command makes every following Execute and RecordCheck join it.
        /// </summary>
        public void BeginTransaction()
        {
            //トランザクション開始
            mTrans = mConn.BeginTransaction();

            //CommandにTransを設定
            mCommand.Transaction = mTrans;
        }

		/// <summary>
		///   トランザクションをコミットする
		/// </summary>
		public void Commit()
		{
			// After committing, the connection is closed, so no further statement can run through
			// this executor unless the connection is opened again.
			if (mConn != null)
			{
				if (mTrans != null)
				{
					//トランザクションのコミット処理
					mTrans.Commit();
				}

                if (mConn.State == ConnectionState.Open)
                {
                    mConn.Close();
                }
			}
		}

		/// <summary>
		///   トランザクションをロールバックする
		/// </summary>
		public void Rollback()
		{
			if( mConn != null)
			{
                if (mTrans != null)
                {
                    //トランザクションのロールバック処理(トランザクション処理中のみ)
                    mTrans.Rollback();
                }

                if (mConn.State == ConnectionState.Open)
                {
                    mConn.Close();
                }
			}
		}

        public void Close()
        {
            if ((mConn != null) && (mConn.State == ConnectionState.Open))
            {
                mConn.Close();
            }
        }

		/// <summary>
		///   指定されたSQLを実行する
		/// </summary>
		/// <param name="sqlStr">実行するSQL文字列</param>
		/// <returns></returns>
		public bool Execute(string sqlStr)
		{
			// An empty string returns false without touching the command.
			if (mCommand == null || sqlStr == "")
				return false;

			try
			{
				//Commandにクエリを設定
				mCommand.CommandText = sqlStr;
				//SQL文の実行
				mCommand.ExecuteNonQuery();
			}
			catch (OleDbException ex)
			{
                // Rollback also closes the connection before the error dialog; Application.Exit
                // returns rather than stopping this method, so false is still returned to the
                // caller.
                this.Rollback();
                DSetupMgr.Instance.ErrorExitSystem(ex);
                return false;
			}

			return true;
		}

		/// <summary>
		///   トランザクション処理にて、挿入更新処理を行う場合に、
		///   登録・更新情報を返します。
		/// </summary>
		/// <param name="sqlStr">実行する挿入、更新のSQL</param>
		/// <returns>登録、更新情報を判定して返す</returns>
		public RECORD_STATUS RecordCheck(string sqlStr)
		{
			//初期値でセット
			RECORD_STATUS retStatus = RECORD_STATUS.OTHER;
			
			//Commandにクエリを設定
			try
			{
                // The SQL is expected to be a query: any row means UPDATE, no row means INSERT,
                // and on OleDbException the result stays OTHER after the error dialog.
                mCommand.CommandText = sqlStr;
				//Datareader型のオブジェクトを作成
				using (OleDbDataReader reader = mCommand.ExecuteReader())
				{
					//データリーダーがRecordを作成したかチェックする
					if(reader.Read())
					{
						retStatus = RECORD_STATUS.UPDATE;
					}
					else 
					{
						retStatus = RECORD_STATUS.INSERT;
					}
					reader.Close();
				} //using Datareaderを解放する
			}
			catch(OleDbException ex)
			{
                DSetupMgr.Instance.ErrorExitSystem(ex);
			}
			return retStatus;
		}

	}//end class DDataBaseExecutor
}
