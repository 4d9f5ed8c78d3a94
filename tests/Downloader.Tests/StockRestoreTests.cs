/*
 * Tests the "-est" restore run against the chart MDB. Flag fills prices for every stock, sets
 * data_flag per stock and deletes the FOUR_PRICE rows of stocks flagged "1". Each test then checks
 * per-stock row counts and the flag columns returned by Flags, or the form's label and cancel
 * button.
 */
using System.Linq;
using System.Windows.Forms;
using Downloader.Profit;
using Xunit;

namespace Downloader.Tests
{
	public class StockRestoreTests
	{
		/// <summary>
		/// Renders each stock as "code:data_flag:download_flag", with "-" for NULL, sorted by code.
		/// </summary>
		private const string Flags = "SELECT stock_code || ':' || IFNULL(data_flag, '-') || ':' || IFNULL(download_flag, '-') FROM STOCK_M ORDER BY stock_code";

		/// <summary>Every stock has its rows; the stocks to restore have lost theirs.</summary>
		private static void Flag(params string[] codeAndFlag)
		{
			Session.FillPrices();
			foreach (string pair in codeAndFlag)
			{
				string[] f = pair.Split(':');
				Session.Execute(Session.ChartMdb, "UPDATE STOCK_M SET data_flag = ? WHERE stock_code = ?", f[1], f[0]);
				if (f[1] == "1")
				{
					Session.Execute(Session.ChartMdb, "DELETE FROM FOUR_PRICE WHERE stock_code = ?", f[0]);
				}
			}
		}

		[Fact]
		public void DeletesAndRestoresTheFlaggedStocks()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				Flag("1301:0", "6758:0", "7203:1", "9984:1");
				session.Run("-est");
				Assert.Empty(session.Messages);
				// Stocks flagged "0" end with no rows and stocks flagged "1" are restored to 8.
				// Every data_flag is cleared and its value moves to download_flag.
				Assert.Equal(new[] { 0, 0, 8, 8 }, new[] { "1301", "6758", "7203", "9984" }.Select(Session.Rows));
				Assert.Equal(new[] { "1301:-:0", "6758:-:0", "7203:-:1", "9984:-:1" }, Session.Query(Session.ChartMdb, Flags));
			}
		}

		[Fact]
		public void RestoresAtOnceWhenNothingIsToBeDeleted()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				Flag("7203:1");
				session.Run("-est");
				// Unflagged stocks keep their 8 rows and get no download_flag.
				Assert.Equal(new[] { 8, 8, 8, 8 }, new[] { "1301", "6758", "7203", "9984" }.Select(Session.Rows));
				Assert.Equal(new[] { "1301:-:-", "6758:-:-", "7203:-:1", "9984:-:-" }, Session.Query(Session.ChartMdb, Flags));
			}
		}

		[Fact]
		public void NothingFlaggedShowsNothingToRestoreAndEnds()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				DPfStockDownload form = null;
				// Once a resident instance exists, its mStockDownload form is captured so its
				// label can be read after the run.
				session.Then(() => Session.Resident() != null, () => form = (DPfStockDownload)Session.Field(Session.Resident(), "mStockDownload"));
				session.Run("-est");
				Assert.Equal("復旧対象なし", ((Label)Session.Field(form, "lblMdbRestTime")).Text);
				Assert.Empty(session.Messages);
			}
		}

		[Fact]
		public void CancelClearsEveryFlagAndEnds()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session(pause: 400))
			{
				Flag("1301:0", "7203:1", "9984:1");
				// The form's cancel button is clicked during the run.
				session.Then<DPfStockDownload>(form => Session.Click(form, "cmdCancel"));
				session.Run("-est");
				// After the cancel, 1301 keeps download_flag 0 while 7203 and 9984 lose both
				// flags. The filter drops 6758 only when it has no flags at all.
				Assert.Equal(new[] { "1301:-:0", "7203:-:-", "9984:-:-" }, Session.Query(Session.ChartMdb, Flags).Where(f => f != "6758:-:-"));
				// 9984 is not restored and stays at 0 rows.
				Assert.Equal(0, Session.Rows("9984"));
			}
		}
	}
}
