using System;
using System.IO;
using Xunit;

namespace TelriNor.Tests
{
    public class ApiWorkerTests
    {
        private static bool TestLogin(string password)
        {
            var wrk = new apiWorker();
            wrk.UserInfo = new UserInfo { UserName = "demo", Password = password };
            return wrk.TestLogin();
        }

        [Fact]
        public void TestLoginSaysWhetherTheCredentialsWereAccepted()
        {
            Session.Run(s =>
            {
                Assert.True(TestLogin("secret"));
                Assert.False(TestLogin("wrong"));
            });
        }

        [Fact]
        public void TestLoginRejectsAnUnknownAnswer()
        {
            Session.Run(s =>
            {
                File.Delete(Path.Combine(s.Dir, "accounts.txt"));
                var ex = Assert.Throws<ApplicationException>(() => TestLogin("secret"));
                Assert.StartsWith("Cannot authenticate: Unknown response to login sequence: error:", ex.Message);
            });
        }
    }
}
