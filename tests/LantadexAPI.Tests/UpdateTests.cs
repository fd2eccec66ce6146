/*
 * Writes Orders rows back through UpdateObject and UpdateObjectEx, then reads them again with
 * GetData to check what the server stored. Rows can be sent as typed objects, as DataRows or as
 * the runtime objects GetDataAsObjects builds, and the server refuses columns or objects it
 * doesn't know. The three tests share one server, so each checks only values the others leave
 * alone and passes whatever order they run in.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Xunit;

namespace JalneTia.Tests
{
    // A caller's class with a column that Orders doesn't have
    public class ColouredOrder : Order
    {
        public string Colour { get; set; }
    }

    public class UpdateTests : IClassFixture<StandInServer>
    {
        private StandInServer _Server;

        public UpdateTests(StandInServer aServer)
        {
            _Server = aServer;
        }

        private DataRow Row(int aId)
        {
            // Reads one order fresh from the server by an Id filter, so each check sees what was
            // saved rather than a local copy.
            return _Server.Api().GetData("Sales", "Orders", "Id=" + aId).Rows[0];
        }

        [Fact]
        public void UpdateObjectSavesAChangedRowAndAddsANewOne()
        {
            Order order = _Server.Api().GetData<Order>("Sales", "Orders", "Id=2").Single();
            order.Title = "Sofa";
            order.Paid = true;
            // Id 2 already exists, so this call overwrites it, while Id 7 does not exist, so the
            // next call adds a row.
            _Server.Api().UpdateObject("Sales", "Orders", order);
            _Server.Api().UpdateObject("Sales", "Orders", new Order { Id = 7, Title = "Rug", Amount = 80.5m, Ordered = new DateTime(2024, 6, 1), Scan = Encoding.UTF8.GetBytes("scan-7"), Paid = false, Client = "2" });

            DataTable rs = _Server.Api().GetData("Sales", "Orders", "");
            // Ids come back as strings, and the added row comes last, after 1, 2 and 3.
            Assert.Equal(new[] { "1", "2", "3", "7" }, rs.Rows.Cast<DataRow>().Select(t => t["Id"]));
            Assert.Equal("Sofa", rs.Rows[1]["Title"]);
            // Columns keep their own types: Paid reads back as bool, Ordered as DateTime and Scan
            // as bytes, while Amount comes back as text.
            Assert.Equal(true, rs.Rows[1]["Paid"]);
            Assert.Equal(new DateTime(2024, 6, 1), rs.Rows[3]["Ordered"]);
            Assert.Equal("scan-7", Encoding.UTF8.GetString((byte[])rs.Rows[3]["Scan"]));
            Assert.Equal("80.5", rs.Rows[3]["Amount"]);
            // The Client column's Namespace names the object and column its values refer to.
            Assert.Equal("Clients.Id", rs.Columns["Client"].Namespace);

            // A title saved empty, then one that reads as a bool, stay text
            order.Title = null;
            _Server.Api().UpdateObject("Sales", "Orders", order);
            // A null title is stored and read back as an empty string.
            Assert.Equal("", Row(2)["Title"]);
            order.Title = "True";
            _Server.Api().UpdateObject("Sales", "Orders", order);
            // Text that parses as a bool is still returned as that string, not converted.
            Assert.Equal("True", _Server.Api().GetData("Sales", "Orders", "").Rows[1]["Title"]);
        }

        [Fact]
        public void UpdateObjectAndUpdateObjectExSaveRowsAndRuntimeObjects()
        {
            DataRow row = Row(3);
            row["Title"] = "Desk lamp";
            row["Ordered"] = new DateTime(2024, 4, 1);
            // A DataRow taken from GetData can be edited and sent back as it is.
            _Server.Api().UpdateObject("Sales", "Orders", row);

            // An object of GetObjectDef's type sends its reference as the reference's value
            dynamic order = _Server.Api().GetDataAsObjects("Sales", "Orders", "Id=1").Single();
            order.Amount = 99.9m;
            order.Client.Value = "2";
            // Casting to object binds this call at compile time to the overload that takes an
            // object, instead of resolving it at run time on the dynamic value.
            _Server.Api().UpdateObjectEx("Sales", "Orders", (object)order);

            Assert.Equal("Desk lamp", Row(3)["Title"]);
            Assert.Equal(new DateTime(2024, 4, 1), Row(3)["Ordered"]);
            Assert.Equal("99.9", Row(1)["Amount"]);
            Assert.Equal("2", Row(1)["Client"]);
            // Sending the runtime object leaves the Scan column typed as a byte array.
            Assert.Equal(typeof(byte[]), Row(1).Table.Columns["Scan"].DataType);
        }

        [Fact]
        public void UpdateObjectThrowsTheServersTextForAnUnknownColumnOrObject()
        {
            ColouredOrder order = new ColouredOrder { Id = 1, Title = "Desk", Scan = new byte[1], Client = "1", Colour = "Red" };

            // The extra Colour property makes the server refuse the whole update, so row 1 keeps
            // its title.
            Exception rs = Assert.Throws<Exception>(() => _Server.Api().UpdateObject("Sales", "Orders", order));
            Assert.Equal("Unknown column: Colour", rs.Message);
            Assert.Equal("Desk", Row(1)["Title"]);

            rs = Assert.Throws<Exception>(() => _Server.Api().UpdateObject("Sales", "Nope", Row(1)));
            Assert.Equal("Unknown object: Nope", rs.Message);
        }
    }
}
