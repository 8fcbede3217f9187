using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BridaVelDevice;
using ExpApp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExpApp.Tests
{
    // Each test starts the app on a fresh device (its own data folder) and drives it as the device user does.
    public abstract class PhoneTest : IDisposable
    {
        protected readonly Phone Phone;

        static readonly Dictionary<FieldInfo, object> FirstState = typeof(DataManager)
            .GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => !f.IsLiteral && !f.IsInitOnly)
            .ToDictionary(f => f, f => f.GetValue(null));

        static PhoneTest()
        {
            // the backend outlives the phones of a run, not the run
            Environment.SetEnvironmentVariable("MOBILE_SERVICES_STORE", Path.Combine(Path.GetTempPath(), "bridavel-tests", "backend-" + Guid.NewGuid().ToString("N")));
        }

        protected PhoneTest()
        {
            string folder = Path.Combine(Path.GetTempPath(), "bridavel-tests", Guid.NewGuid().ToString("N"));
            // a new phone is a new process: the app's static state starts as the first test found it
            foreach (var field in FirstState)
            {
                field.Key.SetValue(null, field.Value);
            }
            Phone = Phone.Start(folder);
            Assert.Contains("alert \"Welcome\"", Phone.Screen);
            Do("OK");
        }

        protected static string DataFile(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "Data", name);
        }

        protected string FilesFolder
        {
            get { return Path.Combine(Phone.DataFolder, "files"); }
        }

        // Runs the lines one after another and returns the last screen.
        protected string Do(params string[] lines)
        {
            string screen = Phone.Screen;
            foreach (string line in lines)
            {
                screen = Phone.Do(line);
                Assert.DoesNotContain("[crash]", screen);
                Assert.DoesNotContain("[device]", screen);
            }
            return screen;
        }

        protected List<T> Query<T>(string sql, params object[] args) where T : new()
        {
            return DataManager.DatabaseConnection.QueryAsync<T>(sql, args).Result;
        }

        protected T Scalar<T>(string sql, params object[] args)
        {
            return DataManager.DatabaseConnection.ExecuteScalarAsync<T>(sql, args).Result;
        }

        public void Dispose()
        {
            Phone.Quit();
        }
    }
}
