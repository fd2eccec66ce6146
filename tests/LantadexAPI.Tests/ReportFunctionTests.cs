/*
 * Drives report rendering, function calls and custom buttons through LantadexAPI against the Sales
 * project of this class's own server. GetReport is checked for each report type by the object it
 * returns, and ExecuteFunction for each result type. ExecuteCustomButton is checked with a row
 * read back through GetData<Order> plus caller parameters. An unknown function comes back as a
 * Message result, not as an exception.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace JalneTia.Tests
{
    public class ReportFunctionTests : IClassFixture<StandInServer>
    {
        private StandInServer _Server;

        public ReportFunctionTests(StandInServer aServer)
        {
            _Server = aServer;
        }

        /// <summary>
        /// Runs a Sales function with exactly one named parameter, the shape each call below uses.
        /// </summary>
        private LantadexFunctionResult Execute(string aFunction, string aName, string aValue)
        {
            return _Server.Api().ExecuteFunction("Sales", aFunction, new List<LantadexFunctionParam> { new LantadexFunctionParam { Name = aName, Value = aValue } });
        }

        [Fact]
        public void GetReportGivesHtmlImagesAndPdf()
        {
            // Each report type comes back as a one-item sequence whose item must be cast: a string
            // for Html, a byte array for Images and a MemoryStream for Pdf. Here the filter
            // Month=January keeps the February row out.
            string html = (string)_Server.Api().GetReport("Sales", "MonthlySales", LantadexReportType.Html, "Month=January").Single();
            Assert.Contains("<td>January</td><td>120.5</td>", html);
            Assert.DoesNotContain("February", html);

            // With an empty filter, the bytes must still decode as a bitmap 6 pixels wide.
            byte[] image = (byte[])_Server.Api().GetReport("Sales", "MonthlySales", LantadexReportType.Images, "").Single();
            Assert.Equal(6, new System.Drawing.Bitmap(new MemoryStream(image)).Width);

            MemoryStream pdf = (MemoryStream)_Server.Api().GetReport("Sales", "MonthlySales", LantadexReportType.Pdf, "Month=February").Single();
            // Latin1 maps each byte to one char, so the binary PDF can be searched as text for its
            // header and for the string drawn for the February row.
            string text = Encoding.Latin1.GetString(pdf.ToArray());
            Assert.StartsWith("%PDF", text);
            Assert.Contains("(February  45.25)", text);
            Assert.DoesNotContain("January", text);
        }

        [Fact]
        public void ExecuteFunctionGivesEachResultType()
        {
            Assert.Equal(new[] { "City" }, _Server.Api().GetFunctionParams("Sales", "ShowMap"));

            LantadexFunctionResult rs = Execute("Greet", "Name", "Ann");
            Assert.Equal(LantadexFunctionResultType.Message, rs.ResultType);
            Assert.Equal("Hello Ann, welcome back", rs.Content);

            rs = Execute("ShowMap", "City", "Lyon");
            Assert.Equal(LantadexFunctionResultType.Map, rs.ResultType);
            Assert.Equal("Lyon", rs.Content);

            rs = Execute("OpenPage", "Page", "docs");
            Assert.Equal(LantadexFunctionResultType.Browse, rs.ResultType);
            Assert.Equal("https://example.org/docs", rs.Content);

            // A Data result carries the rows both as JSON text in Content and as parsed items in
            // ContentObjects, and two orders match Paid=true.
            rs = Execute("PaidOrders", "Paid", "true");
            Assert.Equal(LantadexFunctionResultType.Data, rs.ResultType);
            Assert.StartsWith("[{\"Id\":1,\"Title\":\"Desk\"", rs.Content);
            Assert.Equal(2, rs.ContentObjects.Count);
        }

        [Fact]
        public void AnUnknownFunctionGivesTheServersTextAsMessage()
        {
            // An unknown project makes ListObjects throw, but an unknown function does not throw:
            // the server's text comes back as a Message result.
            LantadexFunctionResult rs = Execute("Nope", "Name", "Ann");

            Assert.Equal(LantadexFunctionResultType.Message, rs.ResultType);
            Assert.Equal("Unknown function: Nope", rs.Content);
        }

        [Fact]
        public void ExecuteCustomButtonFillsInTheRowAndTheParams()
        {
            // The button's message is built from the row's own fields (Id 1, Title Desk) and the
            // Carrier parameter. This class's server is separate from the one UpdateTests uses, so
            // edits made there to order 1 cannot change this text.
            Order order = _Server.Api().GetData<Order>("Sales", "Orders", "Id=1").Single();
            List<LantadexFunctionParam> carrier = new List<LantadexFunctionParam> { new LantadexFunctionParam { Name = "Carrier", Value = "UPS" } };

            Assert.Equal(new[] { "Carrier" }, _Server.Api().GetCustomButtonParams("Sales", "Orders", "Ship"));
            LantadexFunctionResult rs = _Server.Api().ExecuteCustomButton("Sales", "Orders", order, "Ship", carrier);
            Assert.Equal(LantadexFunctionResultType.Message, rs.ResultType);
            Assert.Equal("Order 1 (Desk) ships with UPS", rs.Content);

            // A button without parameters still takes a list, here an empty one.
            rs = _Server.Api().ExecuteCustomButton("Sales", "Orders", order, "Track", new List<LantadexFunctionParam>());
            Assert.Equal(LantadexFunctionResultType.Browse, rs.ResultType);
            Assert.Equal("https://example.org/track?order=1", rs.Content);
        }
    }
}
