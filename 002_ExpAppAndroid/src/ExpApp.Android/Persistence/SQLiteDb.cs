/*
 * Opens an async sqlite-net connection to one database file in the personal folder, exposed to
 * shared code through DependencyService.
 */
using System;
using System.IO;
using SQLite;
using ExpApp.Persistence;

[assembly: Xamarin.Forms.Dependency(typeof(ExpApp.Droid.Persistence.SQLiteDb))]
namespace ExpApp.Droid.Persistence
{
    public class SQLiteDb : ISQLiteDb
    {
        public SQLiteAsyncConnection GetConnection()
        {
            var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var path = Path.Combine(documentsPath, "MySQLite.db3");
			// Each call returns a new connection object for the same file path.
			return new SQLiteAsyncConnection(path, true);
		}
    }
}
