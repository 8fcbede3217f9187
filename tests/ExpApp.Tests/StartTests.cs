/*
 * This test checks a first launch. The home screen must appear, and the tables must be seeded with
 * one group, seven categories, six parameter rows and one OCR settings row. The database file must
 * exist under Documents.
 */
using Xunit;

namespace ExpApp.Tests
{
    public class StartTests : PhoneTest
    {
        [Fact]
        public void FirstLaunchShowsHomeAndCreatesTheDefaults()
        {
            string home = Phone.Screen;
            Assert.StartsWith("== BridaVel Home ==", home);
            Assert.Contains("[UserWhite24.webp] [HelpWhite32.webp]", home);
            Assert.Contains("button: Receipt Groups", home);
            Assert.Equal(new[] { "Default Group" }, Query<ExpenseGroup>("SELECT * FROM ExpenseGroup").ConvertAll(g => g.ExpenseGroupName));
            Assert.Equal(7, Scalar<int>("SELECT COUNT(*) FROM ExpenseCategory"));
            Assert.Equal(6, Scalar<int>("SELECT COUNT(*) FROM ParameterData"));
            Assert.Equal(1, Scalar<int>("SELECT COUNT(*) FROM OCRSettings"));
            // The database is stored under the phone data folder's Documents directory with this
            // exact file name.
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(Phone.DataFolder, "Documents", "MySQLite.db3")));

            // back on Home closes the app; the splash screen does not start it again
            Assert.Equal("app closed\n", Do("back"));
        }
    }
}
