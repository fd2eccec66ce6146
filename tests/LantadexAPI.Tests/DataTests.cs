/*
 * xUnit tests of the data calls on the Sales project, sharing one StandInServer through
 * IClassFixture. They cover typed DataTable cells and filters from GetData, rows mapped onto Order
 * and Client or onto a type built from GetObjectDef, dashboard rows, params, actions and child
 * relations. No test writes to the server; the DataRow edited in the last test changes only the
 * local copy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Xunit;

namespace JalneTia.Tests
{
    // A caller's class for the Orders rows
    public class Order
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public decimal Amount { get; set; }
        public DateTime Ordered { get; set; }
        public byte[] Scan { get; set; }
        public bool Paid { get; set; }
        /// <summary>
        /// A string, because GetData&lt;Order&gt; gives the REF cell's value: order 2 has Client
        /// "2".
        /// </summary>
        public string Client { get; set; }
    }

    /// <summary>
    /// Read through GetData&lt;Client&gt;, and used as the parent row for a client's child orders.
    /// </summary>
    public class Client
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class DataTests : IClassFixture<StandInServer>
    {
        private StandInServer _Server;

        public DataTests(StandInServer aServer)
        {
            _Server = aServer;
        }

        /// <summary>
        /// First throws InvalidOperationException if the object has no action of that type.
        /// </summary>
        private LantadexAction Action(string aObjectName, LantadexActionType aActionType)
        {
            return _Server.Api().GetActions("Sales", aObjectName).First(t => t.ActionType == aActionType);
        }

        [Fact]
        public void GetDataTypesTheCellsAndFiltersTheRows()
        {
            DataTable rs = _Server.Api().GetData("Sales", "Orders", "Paid=true");

            // The Paid=true filter keeps orders 1 and 3. Their Id cells come back as the strings
            // "1" and "3", while Paid is typed bool, Ordered DateTime and Scan byte[].
            Assert.Equal(new[] { "1", "3" }, rs.Rows.Cast<DataRow>().Select(t => t["Id"]));
            Assert.Equal(new DateTime(2024, 1, 5), rs.Rows[0]["Ordered"]);
            Assert.Equal("scan-1", Encoding.UTF8.GetString((byte[])rs.Rows[0]["Scan"]));
            Assert.Equal(typeof(bool), rs.Columns["Paid"].DataType);
            // A REF cell holds the referenced key, while the column's Namespace gives the table
            // and key ("Clients.Id") and its Caption gives the table and display column
            // ("Clients.Name").
            Assert.Equal("1", rs.Rows[0]["Client"]);
            Assert.Equal("Clients.Id", rs.Columns["Client"].Namespace);
            Assert.Equal("Clients.Name", rs.Columns["Client"].Caption);
            // Order 3 has no title: its cell is DBNull and the later cells keep their columns
            Assert.Equal(DBNull.Value, rs.Rows[1]["Title"]);
            // Amount is text in the DataTable, unlike the decimal that GetData<Order> and
            // GetDataAsObjects give.
            Assert.Equal("19.99", rs.Rows[1]["Amount"]);
        }

        [Fact]
        public void GetDataMapsRowsOntoTheCallersClass()
        {
            // Single throws unless the Id=2 filter leaves exactly one order.
            Order rs = _Server.Api().GetData<Order>("Sales", "Orders", "Id=2").Single();

            Assert.Equal("Chair", rs.Title);
            Assert.Equal(45.25m, rs.Amount);
            Assert.Equal(new DateTime(2024, 2, 10), rs.Ordered);
            Assert.False(rs.Paid);
            Assert.Equal("2", rs.Client);
        }

        [Fact]
        public void ObjectDefBuildsATypeThatGetDataAsObjectsFills()
        {
            // The runtime type of the returned object has one property per Orders column, typed
            // from the definition. Client holds a LantadexReferenceField.
            object rs = _Server.Api().GetObjectDef("Sales", "Orders");
            Dictionary<string, Type> types = rs.GetType().GetProperties().ToDictionary(t => t.Name, t => t.PropertyType);

            Assert.Equal(typeof(int), types["Id"]);
            Assert.Equal(typeof(string), types["Title"]);
            Assert.Equal(typeof(decimal), types["Amount"]);
            Assert.Equal(typeof(DateTime), types["Ordered"]);
            Assert.Equal(typeof(byte[]), types["Scan"]);
            Assert.Equal(typeof(bool), types["Paid"]);
            LantadexReferenceField reference = (LantadexReferenceField)rs.GetType().GetProperty("Client").GetValue(rs);
            Assert.Equal(new[] { "Clients", "Id", "Name" }, new[] { reference.RefTable, reference.RefId, reference.RefDisplayField });
            // The JSON gives each column's sample value, such as "0" for Id and "text" for Title.
            Assert.StartsWith("{\"Id\":\"0\",\"Title\":\"text\"", _Server.Api().GetObjectDefAsJson("Sales", "Orders"));

            // A REF column comes back as a reference holding the cell's value
            dynamic order = _Server.Api().GetDataAsObjects("Sales", "Orders", "Id=3").Single();
            // Through the built type, Id is the int 3 and Amount the decimal 19.99, not strings as
            // in GetData.
            Assert.Equal(3, order.Id);
            Assert.Equal(19.99m, order.Amount);
            Assert.Equal("1", order.Client.Value);
            Assert.Equal("Client", order.Client.Name);
        }

        [Fact]
        public void GetDashboardDataGivesTheDashboardRows()
        {
            DataTable rs = _Server.Api().GetDashboardData("Sales", "SalesChart");

            // Dashboard rows keep their order. Q1's missing Target becomes DBNull, and its Value
            // is the string "185".
            Assert.Equal(new[] { "Q1", "Q2" }, rs.Rows.Cast<DataRow>().Select(t => t["Label"]));
            Assert.Equal("240", rs.Rows[1]["Value"]);
            Assert.Equal(DBNull.Value, rs.Rows[0]["Target"]);
            Assert.Equal("185", rs.Rows[0]["Value"]);
        }

        [Fact]
        public void ParamsGiveNamesAndChoicesKeyedByValue()
        {
            List<LantadexParam> rs = _Server.Api().GetParamsWithData("Sales", "Orders");

            // GetParams gives the same names in the same order as GetParamsWithData.
            Assert.Equal(new[] { "Paid", "Client" }, rs.Select(t => t.Name));
            Assert.Equal("Globex", rs[1].Values["2"]);
            Assert.Equal("No", rs[0].Values["false"]);
            Assert.Equal(new[] { "Paid", "Client" }, _Server.Api().GetParams("Sales", "Orders"));
        }

        [Fact]
        public void GetActionsGivesTheChildRelationAndTheCustomButton()
        {
            List<LantadexAction> rs = _Server.Api().GetActions("Sales", "Orders");

            // The Child relation comes first, followed by two custom buttons.
            Assert.Equal(new[] { LantadexActionType.Child, LantadexActionType.CustomButton, LantadexActionType.CustomButton }, rs.Select(t => t.ActionType));
            Assert.Equal("Clients", rs[0].ForeignTable);
            Assert.Equal(new[] { "Id" }, rs[0].ForeignColumns);
            Assert.Equal(new[] { "Client" }, rs[0].LocalColumns);
            // The action's image decodes to a bitmap 2 pixels wide.
            Assert.Equal(2, rs[0].Image.Width);
            Assert.Equal("Ship", rs[1].Caption);
            Assert.Empty(rs[1].LocalColumns);
        }

        [Fact]
        public void ChildDataGivesTheRelatedRows()
        {
            LantadexAction child = Action("Orders", LantadexActionType.Child);
            DataRow row = _Server.Api().GetData("Sales", "Orders", "Id=2").Rows[0];
            Order order = _Server.Api().GetData<Order>("Sales", "Orders", "Id=1").Single();
            Client client = _Server.Api().GetData<Client>("Sales", "Clients", "Id=1").Single();

            // Order 2's Client cell "2" matches the client Id 2, which is Globex.
            Assert.Equal("Globex", _Server.Api().GetChildData("Sales", child, row).Rows[0]["Name"]);
            Assert.Equal("Acme", _Server.Api().GetChildData<Client>("Sales", child, order).Single().Name);
            // A client's orders, as objects of the Orders definition with its reference
            List<dynamic> orders = _Server.Api().GetChildDataAsObjects("Sales", Action("Clients", LantadexActionType.Child), client);
            // Client 1's orders are 1 and 3. Their Client is a reference whose Value is "1".
            Assert.Equal(new[] { 1, 3 }, orders.Select(t => (int)t.Id));
            Assert.Equal("1", orders[1].Client.Value);

            // A relation on two columns filters on both
            LantadexAction pair = new LantadexAction { ActionType = LantadexActionType.Child, ForeignTable = "Orders", LocalColumns = new List<string> { "Client", "Id" }, ForeignColumns = new List<string> { "Client", "Id" } };
            Order thirdOrder = _Server.Api().GetData<Order>("Sales", "Orders", "Id=3").Single();
            Assert.Equal(new[] { 3 }, _Server.Api().GetChildData<Order>("Sales", pair, thirdOrder).Select(t => t.Id));
            Assert.Equal(new[] { 3 }, _Server.Api().GetChildDataAsObjects("Sales", pair, thirdOrder).Select(t => (int)((dynamic)t).Id));
        }

        [Fact]
        public void ChildDataRefusesButtonsAndReportsNoData()
        {
            DataRow row = _Server.Api().GetData("Sales", "Orders", "Id=2").Rows[0];

            Exception rs = Assert.Throws<Exception>(() => _Server.Api().GetChildData("Sales", Action("Orders", LantadexActionType.CustomButton), row));
            // A CustomButton action is refused before any data is asked for.
            Assert.Equal("Action should be Child", rs.Message);

            // A Client value that matches no client makes GetChildData throw "No data" rather than
            // return an empty table.
            row["Client"] = "9";
            rs = Assert.Throws<Exception>(() => _Server.Api().GetChildData("Sales", Action("Orders", LantadexActionType.Child), row));
            Assert.Equal("No data", rs.Message);
        }
    }
}
