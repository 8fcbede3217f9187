/*
 * Interface supplying an asynchronous SQLite connection to the persistence code.
 */
using SQLite;

namespace ExpApp.Persistence
{ 
    public interface ISQLiteDb
    { 
        SQLiteAsyncConnection GetConnection(); 
    }
}
