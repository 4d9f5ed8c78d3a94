/*
 * Exercises the downloader's startup services: the "-c" argument, DDataBaseExecutor record checks
 * and transactions, DSetupMgr's parsing of IP_M rows into host, port and path, and DPfSystemStatus
 * address rotation, login URL rotation, window limits and user level bits. Each test opens a
 * Session and seeds the user MDB with Session.Execute. Where DSetupMgr.Instance is read, the test
 * first constructs DPfSystemStatus and then DPfSetupMgr.
 */
using System.IO;
using System.Linq;
using Downloader.Core;
using Downloader.Profit;
using Xunit;

namespace Downloader.Tests
{
	public class StartupTests
	{
		[Fact]
		public void ReleaseArgumentCopiesUserMdbAndEndsAtOnce()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session(userMdbInPlace: false))
			{
				// The session starts without the user MDB in place, so the asserts below check
				// that the "-c" run produced it, reported no messages and left Resident()
				// returning null.
				session.Run("-c");
				Assert.True(File.Exists(Session.UserMdb));
				Assert.Empty(session.Messages);
				Assert.Null(Session.Resident());
			}
		}

		[Fact]
		public void DataBaseExecutorChecksRecordsAndRunsTransactions()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				new DPfSystemStatus();
				new DPfSetupMgr();
				const string count = "SELECT COUNT(*) FROM ESTABLISHMENT";
				using (DDataBaseExecutor db = new DDataBaseExecutor(DSetupMgr.Instance.ADOConnectUserMDB()))
				{
					// The ESTABLISHMENT table starts with one row, id 0. A select that finds a row
					// gives UPDATE, and one that finds none (id 1) gives INSERT.
					Assert.Equal(DDataBaseExecutor.RECORD_STATUS.UPDATE, db.RecordCheck("Select id From ESTABLISHMENT Where id = 0"));
					Assert.Equal(DDataBaseExecutor.RECORD_STATUS.INSERT, db.RecordCheck("Select id From ESTABLISHMENT Where id = 1"));
					// An empty statement is reported as a failure rather than thrown.
					Assert.False(db.Execute(""));
					db.BeginTransaction();
					Assert.True(db.Execute("INSERT INTO ESTABLISHMENT (id) values (1)"));
					db.Rollback();
				}
				// The count is still 1, so the rolled-back insert left nothing behind.
				Assert.Equal("1", Session.Value(Session.UserMdb, count));
				using (DDataBaseExecutor db = new DDataBaseExecutor(DSetupMgr.Instance.ADOConnectUserMDB()))
				{
					db.BeginTransaction();
					Assert.True(db.Execute("INSERT INTO ESTABLISHMENT (id) values (1)"));
					db.Commit();
				}
				// The committed insert raises the count from 1 to 2.
				Assert.Equal("2", Session.Value(Session.UserMdb, count));
				session.During(() =>
				{
					using (DDataBaseExecutor db = new DDataBaseExecutor(DSetupMgr.Instance.ADOConnectUserMDB()))
					{
						db.BeginTransaction();
						Assert.True(db.Execute("INSERT INTO ESTABLISHMENT (id) values (2)"));
						// a failing statement rolls the whole transaction back and reports the error
						Assert.False(db.Execute("INSERT INTO NO_SUCH_TABLE (id) values (1)"));
						// The failed statement also closes the connection, so nothing more runs on
						// this executor.
						Assert.Equal(System.Data.ConnectionState.Closed, db.Connection.State);
					}
				});
				// The error reaches the session as exactly one message. The count stays 2, so the
				// earlier id 2 insert in the same transaction was undone as well.
				Assert.Contains("no such table", session.Messages.Single());
				Assert.Equal("2", Session.Value(Session.UserMdb, count));
			}
		}

		[Fact]
		public void SetupManagerReadsHostPortAndDirectoryOfEachServer()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				// Existing type 4 and 5 servers are removed so only the rows seeded below are
				// read.
				Session.Execute(Session.UserMdb, "DELETE FROM IP_M WHERE server_type IN ('4', '5')");
				// Each row is "address,server_type,delete_time", and an empty delete_time is
				// stored as NULL. Expected results: "list-a" gets port 80 and an empty path, and
				// "list-c:8082/dl/list" with delete_time 0 still counts. "list-e:port" has a
				// non-numeric port and "gone:9" has delete_time 5; neither shows up in the
				// results.
				foreach (string row in new[] { "list-a,4,", "list-b:8081,4,", "list-c:8082/dl/list,4,0", "list-d/files,4,", "list-e:port,4,", "gone:9,4,5", "data-a:9000/x,5," })
				{
					string[] f = row.Split(',');
					Session.Execute(Session.UserMdb, "INSERT INTO IP_M VALUES (?, ?, ?)", f[0], f[1], f[2] == "" ? null : f[2]);
				}
				new DPfSystemStatus();
				new DPfSetupMgr();
				// DownloadListIP is read eight times. Each of the first four reads gives a
				// different server, and reads five to eight repeat that same order, so the
				// property cycles through the four valid type 4 rows.
				string[] lists = Enumerable.Range(0, 8).Select(i => DSetupMgr.Instance.DownloadListIP).Select(ip => ip.Domain + "|" + ip.Port + "|" + ip.SPath).ToArray();
				Assert.Equal(new[] { "list-a|80|", "list-b|8081|", "list-c|8082|dl/list", "list-d|80|files" }, lists.Take(4).OrderBy(x => x));
				Assert.Equal(lists.Take(4), lists.Skip(4));
				// DownloadDataIP comes from the type 5 row, with "/x" split off as the path.
				DSetupMgr.DIPAddress data = DSetupMgr.Instance.DownloadDataIP;
				Assert.Equal("data-a|9000|x", data.Domain + "|" + data.Port + "|" + data.SPath);

				// Once every type 4 row has a delete_time, LoadDBData reports failure.
				Session.Execute(Session.UserMdb, "UPDATE IP_M SET delete_time = 1 WHERE server_type = '4'");
				Assert.False(DSetupMgr.Instance.LoadDBData());
			}
		}

		[Fact]
		public void SystemStatusRotatesAddressesAndLoginUrls()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				// Two extra type 0 addresses and one type 1 login URL are added; the address
				// ending ":j" is the one returned for the Jiji bender.
				Session.Execute(Session.UserMdb, "INSERT INTO IP_M (ip_adress, server_type) VALUES ('127.0.0.2:8651', '0'), ('127.0.0.3:8652:j', '0'), ('other/login', '1')");
				DPfSystemStatus status = new DPfSystemStatus();
				Assert.Equal("127.0.0.3:8652", status.GetDGIPAddress(DConstFormStatus.DATA_BENDER.Jiji).Address + ":" + status.GetDGIPAddress(DConstFormStatus.DATA_BENDER.Jiji).Port);
				string first = status.GetDGIPAddress(DConstFormStatus.DATA_BENDER.NONE).Address + ":" + status.GetDGIPAddress(DConstFormStatus.DATA_BENDER.NONE).Port;
				// The NONE list starts at the session's own local address.
				Assert.Equal("127.0.0.1:" + session.Port, first);
				// Advancing to a further address returns false. Advancing from 8651 back to the
				// first address returns true, which marks a full cycle.
				Assert.False(status.MoveNextIPAddress(DConstFormStatus.DATA_BENDER.NONE));
				Assert.Equal(8651, status.GetDGIPAddress(DConstFormStatus.DATA_BENDER.NONE).Port);
				// each bender keeps its own place: the one-address list is not moved past its end
				Assert.Equal(8652, status.GetDGIPAddress(DConstFormStatus.DATA_BENDER.Jiji).Port);
				Assert.True(status.MoveNextIPAddress(DConstFormStatus.DATA_BENDER.NONE));
				Assert.Equal(session.Port, status.GetDGIPAddress(DConstFormStatus.DATA_BENDER.NONE).Port);

				// There are two login URLs. Moving forward once returns false and the second move
				// wraps to the first URL and returns true, matching the address lists.
				string[] urls = { status.GetLoginUrl(), null };
				Assert.False(status.MoveNextLoginUrl());
				urls[1] = status.GetLoginUrl();
				Assert.True(status.MoveNextLoginUrl());
				Assert.Equal(urls[0], status.GetLoginUrl());
				Assert.Equal(new[] { "http://127.0.0.1:" + session.Port + "/login", "other/login" }, urls.OrderBy(u => u));
				// Shuffling may change the starting URL, but the two positions still hold the same
				// two URLs.
				status.ShuffleLoginUrl();
				Assert.Equal(urls.OrderBy(u => u), new[] { status.GetLoginUrl(), status.MoveNextLoginUrl() ? null : status.GetLoginUrl() }.OrderBy(u => u));
			}
		}

		[Fact]
		public void ProfitStatusGivesWindowLimitsNamesAndUserLevelBits()
		{
			if (Child.Spawn(this)) return;
			using (Session session = new Session())
			{
				DPfSystemStatus status = new DPfSystemStatus();
				// The total open-window limit is 11, separate from the per-category limits checked
				// next.
				Assert.Equal(11, status.MaxOpenCountTotal);
				Assert.Equal(new[] { 6, 6, 1, 3, 9, 1 }, new[] { DConstFormStatus.CATEGORY.PRICELIST, DConstFormStatus.CATEGORY.CHART,
					DConstFormStatus.CATEGORY.VIEWCHART, DConstFormStatus.CATEGORY.KEHAI_ALL, DConstFormStatus.CATEGORY.KEHAI_SELECT,
					DConstFormStatus.CATEGORY.NEWS }.Select(status.GetMaxOpenCount));
				Assert.Equal("相場表", status.GetCategoryName(DConstFormStatus.CATEGORY.PRICELIST));
				Assert.Equal("3本気配値(個別)", status.GetCategoryName(DConstFormStatus.CATEGORY.KEHAI_SELECT));
				// A category without a name gives an empty string, not null.
				Assert.Equal("", status.GetCategoryName(DConstFormStatus.CATEGORY.ORDER));

				DConstFormStatus.CATEGORY[] checkedOnes = { DConstFormStatus.CATEGORY.SNAPSHOT, DConstFormStatus.CATEGORY.CHART,
					DConstFormStatus.CATEGORY.WEATHER, DConstFormStatus.CATEGORY.INFORMATION, DConstFormStatus.CATEGORY.PRICELIST,
					DConstFormStatus.CATEGORY.NEWS, DConstFormStatus.CATEGORY.MARKET, DConstFormStatus.CATEGORY.TICKER };
				// Each bit pairs with the category at the same index. With only that bit set in
				// UserLevel_1, that category fails the check and the other seven pass; for
				// example, 0x40 blocks PRICELIST.
				int[] bits = { 0x01, 0x02, 0x10, 0x20, 0x40, 0x80, 0x100, 0x800 };
				for (int i = 0; i < bits.Length; i++)
				{
					status.UserLevel_1 = bits[i];
					Assert.Equal(checkedOnes.Select((c, j) => j != i), checkedOnes.Select(status.UserLevelCheckCategory));
				}
				// ORDER and INFORMATIONWEB still pass with every bit of both levels set, so these
				// bits do not gate them.
				status.UserLevel_1 = ~0;
				status.UserLevel_2 = ~0;
				Assert.True(status.UserLevelCheckCategory(DConstFormStatus.CATEGORY.ORDER));
				Assert.True(status.UserLevelCheckCategory(DConstFormStatus.CATEGORY.INFORMATIONWEB));
			}
		}
	}
}
