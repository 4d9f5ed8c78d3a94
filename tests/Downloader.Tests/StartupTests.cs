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
				session.Run("-c");
				Assert.True(File.Exists(Session.UserMdb));
				Assert.Empty(session.Messages);
				Assert.Null(Session.Resident());
			}
		}
	}
}
