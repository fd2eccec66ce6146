using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using System;
using System.Linq;

namespace JalneTia.Tests
{
    /// <summary>
    /// The stand-in server, started in-process on a free port of 127.0.0.1 with the shipped
    /// data file; each test class gets its own, so changes stay within the class.
    /// </summary>
    public class StandInServer : IDisposable
    {
        private WebApplication _App;

        public StandInServer()
        {
            _App = LantadexServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
            _App.Start();
        }

        public LantadexAPI Api(string aUsername = "admin", string aPassword = "admin123", string aOpenAiKey = "key")
        {
            return new LantadexAPI(_App.Urls.First(), aUsername, aPassword, aOpenAiKey);
        }

        public void Dispose()
        {
            _App.StopAsync().Wait();
        }
    }
}
