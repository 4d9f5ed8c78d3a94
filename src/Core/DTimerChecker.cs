namespace Downloader.Core
{
	/// <summary>
	/// 経過時間が指定した間隔に達したかどうかを判定する。
	/// </summary>
	public sealed class DTimerChecker
	{
		private double mTargetInterval = 0;
		private double mCount = 0;
		private bool mEnabled = false;

		/// <summary>
		/// 判定する間隔を指定して初期化する
		/// </summary>
		/// <param name="targetInterval"></param>
		public DTimerChecker(double targetInterval)
		{
			mTargetInterval = targetInterval;
		}
		
		/// <summary>
		/// チェックの有効・無効 (true = 有効)。設定時に経過時間を初期化する。
		/// </summary>
		public bool Enabled
		{
			set
			{
				// Enabling or disabling always restarts the count from zero.
				mCount = 0;//初期化
				mEnabled = value;
			}
			get
			{
				return mEnabled;
			}
		}

		/// <summary>
		/// タイマ計算処理である。経過時間が設定した間隔に達していたら true を返す。
		/// </summary>
		/// <param name="interval"></param>
		/// <returns></returns>
		public bool OnTimer(double interval)
		{
			if(mEnabled)
			{
				// The interval is added before the count is compared. For example, with a target of
				// 1000 and 300 per call, the count reads 300, 600, 900 and 1200, and true comes on
				// the fourth call. A target of 0 returns true on every call.
				mCount += interval;
				if(mCount >= mTargetInterval)
				{
					mCount = 0;				//初期化
					return true;
				}
				return false;
			}
			return false;
		}
	}
}
