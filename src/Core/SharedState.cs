using System.Collections;

namespace Downloader.Core
{
	/// <summary>
	/// プロセス全体で共有する状態
	/// </summary>
	internal sealed class SharedState
	{
		//インスタンスの作成は行わない
		private SharedState()
		{}

		/// <summary>
		/// DFormatDateTime のフォーマット文字列表（初回呼び出し時に作成）
		/// </summary>
		public static Hashtable FormatTable = null;
	}
}
