/*
 * Drives the download window and the -e and -eda command-line runs through Session, which records
 * every message box text and answers it OK unless an Answer was queued for it. Each test then
 * checks the texts shown, the FOUR_PRICE row count and the stored dates. Steps queued with Then
 * fire in order, each once its condition holds and no message box is open. Every test goes on only
 * when Child.Spawn returns false, and it builds a fresh Session in a using block, so the databases
 * and the server are recreated each time. Tests with their own data folder delete it after the
 * session.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Downloader.Profit;
using Mono.Data.Sqlite;
using Xunit;

namespace Downloader.Tests
{
	public class DownloadTests
	{
		/// <summary>
		/// Matched by substring in Answer and compared whole in Messages; it is shown once for each
		/// download that asks before it starts.
		/// </summary>
		private const string Ask = "ダウンロードを開始してよろしいですか？";
		/// <summary>
		/// Read from chart.mdb: the fresh value is 2026/11/30, which a cancelled run keeps, and a
		/// full download moves it to 2026/12/03.
		/// </summary>
		private const string Updated = "SELECT four_price_update_time FROM PRICE_MAINTENANCE";
		private const string LastDate = "SELECT chart_down_last_date FROM ESTABLISHMENT WHERE id = 0";

		/// <summary>
		/// The Limit tests set this flag to 1 and the unlimited test sets it to 0; with 1, the -eda
		/// run refuses thirty files or a monthly file.
		/// </summary>
		private static void CheckFlag(string flag)
		{
			Session.Execute(Session.UserMdb, "UPDATE ESTABLISHMENT SET chart_down_check_flag = ? WHERE id = 0", flag);
		}

		[Fact]
		public void ManualDownloadRegistersTheListedFiles()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				// Answers Yes to the start question, then clicks End once the finished window
				// shows cmdEnd; the end-of-program question that follows gets the default OK.
				session.Answer(Ask, DialogResult.Yes)
					.Then(() => Session.Shown<DPfDownload>() != null && Session.Shown<DPfDownload>().Controls.Find("cmdEnd", true)[0].Visible,
						() => Session.Click(Session.Shown<DPfDownload>(), "cmdEnd"));
				session.Run("-e");
				Assert.Equal(new[] { Ask, "ダウンローダーを終了してよろしいですか？" }, session.Messages);
				// The fresh databases hold no prices, as AlreadyUpToDate's zero shows, so all 12
				// rows come from this download.
				Assert.Equal(12, Session.Rows());
				Assert.Equal("2026/12/03 00:00:00", Session.Value(Session.ChartMdb, Updated));
				Assert.NotEqual("", Session.Value(Session.UserMdb, LastDate));
			}
		}

		[Fact]
		public void AlreadyUpToDateEnds()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				// Setting the time to the date a full download reaches leaves nothing newer to
				// fetch, so the program says so and registers nothing.
				Session.Execute(Session.ChartMdb, "UPDATE PRICE_MAINTENANCE SET four_price_update_time = '2026/12/03 00:00:00'");
				session.Answer(Ask, DialogResult.Yes).Run("-e");
				Assert.Equal(new[] { Ask, "すでに全データを取得済みです。" }, session.Messages);
				Assert.Equal(0, Session.Rows());
			}
		}

		[Fact]
		public void AutomaticDownloadWithoutLimitRegistersEverythingAndEnds()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				CheckFlag("0");
				// Moving the time back to 10/31 brings in more files: 32 rows, against the 12 rows
				// of the fresh time.
				Session.Execute(Session.ChartMdb, "UPDATE PRICE_MAINTENANCE SET four_price_update_time = '2026/10/31 00:00:00'");
				session.Run("-eda");
				// An -eda run shows no message box at all, not even the start question.
				Assert.Empty(session.Messages);
				Assert.Equal(32, Session.Rows());
				Assert.Equal("2026/12/03 00:00:00", Session.Value(Session.ChartMdb, Updated));
			}
		}

		[Fact]
		public void AutomaticDownloadWithLimitRegistersAnAllowedList()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				CheckFlag("1");
				session.Run("-eda");
				Assert.Empty(session.Messages);
				Assert.Equal(12, Session.Rows());
			}
		}

		[Fact]
		public void AutomaticDownloadWithLimitRefusesThirtyFiles()
		{
			if (Child.Spawn(this)) return;
			// Thirty daily files, D20261201 to D20261230 with one row each, make exactly the count
			// that the limit check refuses.
			string data = Path.Combine(Path.GetTempPath(), "thirty-" + Path.GetRandomFileName());
			Directory.CreateDirectory(data);
			for (int day = 1; day <= 30; day++)
			{
				File.WriteAllText(Path.Combine(data, "D202612" + day.ToString("00") + ".txt"), "1301,202612" + day.ToString("00") + ",1,1,1,1,1\n");
			}
			using (Session session = new Session(data))
			{
				CheckFlag("1");
				session.Run("-eda");
				Assert.Equal(new[] { "ファイル数が30個以上あります。手動にてダウンロードを行って下さい。" }, session.Messages);
				Assert.Equal(0, Session.Rows());
			}
			Directory.Delete(data, true);
		}

		[Fact]
		public void AutomaticDownloadWithLimitRefusesAMonthlyFileAnywhereInTheList()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				CheckFlag("1");
				// Reaching back to 10/31 puts a monthly file among the files to fetch.
				Session.Execute(Session.ChartMdb, "UPDATE PRICE_MAINTENANCE SET four_price_update_time = '2026/10/31 00:00:00'");
				session.Run("-eda");
				Assert.Equal(new[] { "月次ファイルが存在します。手動にてダウンロードを行って下さい。" }, session.Messages);
				Assert.Equal(0, Session.Rows());
			}
			// The second run keeps the fresh time and adds M202612.txt to a copied folder, so the
			// monthly file sits among the files after 2026/11/30.
			string data = Session.CopyData();
			File.WriteAllText(Path.Combine(data, "M202612.txt"), "1301,20261204,1,1,1,1,1\n");
			using (Session session = new Session(data))
			{
				CheckFlag("1");
				session.Run("-eda");
				Assert.Equal(new[] { "月次ファイルが存在します。手動にてダウンロードを行って下さい。" }, session.Messages);
				Assert.Equal(0, Session.Rows());
			}
			Directory.Delete(data, true);
		}

		[Fact]
		public void CancelKeepsTheOldDatesAndTheNextDownloadRuns()
		{
			if (Child.Spawn(this)) return;
			// a data file of several 4 KB answers, listed first, so that 中止 leaves it half sent
			string data = Session.CopyData();
			// Seed 1 makes the generated prices the same on every run.
			System.Random random = new System.Random(1);
			// 2000 stock codes, 20000 to 21999, one row each, with five random values after the
			// date.
			File.WriteAllLines(Path.Combine(data, "D20261200.txt"),
				Enumerable.Range(20000, 2000).Select(code => code + ",20261201," + string.Join(",", Enumerable.Range(0, 5).Select(i => random.Next(100000)))));
			using (Session session = new Session(data, pause: 400))
			{
				// Two Yes answers serve the two starts: the cancelled one and the one started by
				// the tray double-click.
				session.Answer(Ask, DialogResult.Yes).Answer(Ask, DialogResult.Yes)
					.Then(() => Session.Shown<DPfDownload>() != null && ((ProgressBar)Session.Shown<DPfDownload>().Controls.Find("progressBar1", true)[0]).Value > 0,
						() => Session.Click(Session.Shown<DPfDownload>(), "cmdCancel"))
					.AfterMessage("中止しました。", () =>
					{
						Assert.Null(Session.Shown<DPfDownload>());
						// A cancelled run leaves the update time at its fresh value and the last
						// download date empty.
						Assert.Equal("2026/11/30 00:00:00", Session.Value(Session.ChartMdb, Updated));
						Assert.Equal("", Session.Value(Session.UserMdb, LastDate));
						Session.DoubleClickTray();
					})
					.Then(() => Session.Shown<DPfDownload>() != null && Session.Shown<DPfDownload>().Controls.Find("cmdEnd", true)[0].Visible,
						() => Session.Click(Session.Shown<DPfDownload>(), "cmdEnd"));
				session.Run("-e");
				Assert.Equal(new[] { Ask, "中止しました。", Ask, "ダウンローダーを終了してよろしいですか？" }, session.Messages);
				// 2012 is the 2000 generated rows plus the 12 rows of the usual files, all
				// registered by the second run.
				Assert.Equal(2012, Session.Rows());
				Assert.Equal("2026/12/03 00:00:00", Session.Value(Session.ChartMdb, Updated));
			}
			Directory.Delete(data, true);
		}

		[Fact]
		public void StoppedServerGivesACommunicationError()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				// With the server disposed before Run there is nothing to connect to;
				// Application.Exit ends the message loop once the error appears.
				session.Server.Dispose();
				session.Answer(Ask, DialogResult.Yes).AfterMessage("通信エラー", Application.Exit);
				session.Run("-e");
				Assert.Equal(new[] { Ask, "通信エラーが発生しました。" }, session.Messages);
			}
		}

		[Fact]
		public void LockedDatabaseIsReported()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			using (SqliteConnection other = new SqliteConnection("Data Source=" + Session.ChartMdb))
			{
				// A transaction held open on another connection keeps chart.mdb busy for the whole
				// run, and it is disposed only after Run returns.
				other.Open();
				using (SqliteTransaction locking = other.BeginTransaction())
				{
					session.Answer(Ask, DialogResult.Yes).AfterMessage("データベース使用中", Application.Exit);
					session.Run("-e");
				}
				// Contains is used because the last message has more text before this part.
				Assert.Contains("でデータベース使用中の為、データの登録ができません。", session.Messages.Last());
				Assert.Equal(0, Session.Rows());
			}
		}
	}
}
