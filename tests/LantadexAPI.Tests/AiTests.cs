/*
 * xUnit tests of the AI calls, sharing one StandInServer through IClassFixture. Each test first
 * checks a successful answer for the default Api() account. It then asserts the exception messages
 * for a viewer account without the permission, a missing or empty OpenAI key, and an empty upload.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace JalneTia.Tests
{
    public class AiTests : IClassFixture<StandInServer>
    {
        private StandInServer _Server;

        public AiTests(StandInServer aServer)
        {
            _Server = aServer;
        }

        /// <summary>
        /// Each call gives a new five-byte stream ("12345" in UTF-8); the audio test's "5 bytes"
        /// answer counts these bytes.
        /// </summary>
        private static MemoryStream File()
        {
            return new MemoryStream(Encoding.UTF8.GetBytes("12345"));
        }

        private LantadexAPI Viewer()
        {
            // The tests expect this account to be refused every AI service, each with a "No
            // permission to use ... services" message.
            return _Server.Api("viewer", "viewer123");
        }

        [Fact]
        public void AiReportsGivePdfHtmlAndTabbedRowsOfTheNamedObject()
        {
            MemoryStream pdf = _Server.Api().GetAiReport("Sales", "Clients by city");
            Assert.StartsWith("%PDF", Encoding.Latin1.GetString(pdf.ToArray()));
            // Each PDF line holds a row's cells joined by two spaces inside a ( ) string. "Clients
            // by city" names the Clients object, so its row 1 reads (1  Acme  Lyon).
            Assert.Contains("(1  Acme  Lyon)", Encoding.Latin1.GetString(pdf.ToArray()));
            // '/' and '?' stay within the prompt
            pdf = _Server.Api().GetAiReport("Sales", "Clients by city/region?");
            // The prompt itself is the report's title line, so this line checks that it comes back
            // whole.
            Assert.Contains("(Clients by city/region?)", Encoding.Latin1.GetString(pdf.ToArray()));
            Assert.Contains("<td>Globex</td><td>Nantes</td>", _Server.Api().GetAiReportAsHtml("Sales", "Clients by city"));
            MemoryStream xls = _Server.Api().GetAiReportAsXls("Sales", "Clients by city");
            // The Xls answer is tab-separated text, with the column names first and one line per
            // row.
            Assert.Equal("Id\tName\tCity\n1\tAcme\tLyon\n2\tGlobex\tNantes\n", Encoding.UTF8.GetString(xls.ToArray()));

            Exception rs = Assert.Throws<Exception>(() => Viewer().GetAiReportAsHtml("Sales", "Clients by city"));
            Assert.Equal("No permission to use AiReport services", rs.Message);
            // An empty key is refused, and the message carries the "ERROR: no OpenAI key" text.
            rs = Assert.Throws<Exception>(() => _Server.Api(aOpenAiKey: "").GetAiReport("Sales", "Clients by city"));
            Assert.Contains("ERROR: no OpenAI key", rs.Message);
        }

        [Fact]
        public void CallOpenAiAnswersEachEngineForAnAssistantUser()
        {
            Assert.Equal("gpt answer to: hello", _Server.Api().CallOpenAi("hello", LantadexOpenAiEngine.GPT, "key"));
            Assert.Equal("davinci answer to: hello", _Server.Api().CallOpenAi("hello", LantadexOpenAiEngine.Davinci, "key"));
            Assert.Equal("dalle answer to: a cat", _Server.Api().CallOpenAi("a cat", LantadexOpenAiEngine.DALLE, "key"));
            // The '/', '?' and '%' in the prompt come back unchanged in the answer.
            Assert.Equal("gpt answer to: 1/2 or 50%?", _Server.Api().CallOpenAi("1/2 or 50%?", LantadexOpenAiEngine.GPT, "key"));

            Exception rs = Assert.Throws<Exception>(() => Viewer().CallOpenAi("hello", LantadexOpenAiEngine.GPT, "key"));
            Assert.Equal("No permission to use AiAssistant services", rs.Message);
            // Without a key the call throws; the message is not checked here.
            Assert.Throws<Exception>(() => _Server.Api().CallOpenAi("hello", LantadexOpenAiEngine.GPT));
        }

        [Fact]
        public void GetAudioScriptTranscribesThePostedFile()
        {
            Assert.Equal("Transcript of 5 bytes of audio", _Server.Api().GetAudioScript(File(), "key"));

            Exception rs = Assert.Throws<Exception>(() => Viewer().GetAudioScript(File(), "key"));
            Assert.Equal("No permission to use AiTranscription services", rs.Message);
        }

        [Fact]
        public void ScannersGiveOneKeyPerTemplateField()
        {
            // The answer has one key per comma-separated field of the template, each with an empty
            // value.
            Assert.Equal("{\"Name\":\"\",\"Total\":\"\"}", _Server.Api().GetImageAsJson(File(), "Sales", "Name,Total", "key"));
            Assert.Equal("{\"Name\":\"\",\"Total\":\"\"}", _Server.Api().GetPdfAsJson(File(), "Sales", "Name,Total", "key"));

            Exception rs = Assert.Throws<Exception>(() => Viewer().GetImageAsJson(File(), "Sales", "Name,Total", "key"));
            Assert.Equal("No permission to use AiScanner services", rs.Message);
            rs = Assert.Throws<Exception>(() => _Server.Api().GetPdfAsJson(File(), "Sales", "Name,Total"));
            Assert.Equal("ERROR: no OpenAI key", rs.Message);
            // A stream with no bytes gives "ERROR: empty file".
            rs = Assert.Throws<Exception>(() => _Server.Api().GetImageAsJson(new MemoryStream(), "Sales", "Name,Total", "key"));
            Assert.Equal("ERROR: empty file", rs.Message);
        }
    }
}
