/*
 * Checks the listing calls of LantadexAPI against the server the class fixture starts: projects
 * with their decoded images, a project's objects with type, category and image, dashboards with
 * chart type, and how server errors surface. Every test only reads, so the tests share one server
 * without changing each other's data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace JalneTia.Tests
{
    public class ListingTests : IClassFixture<StandInServer>
    {
        private StandInServer _Server;

        public ListingTests(StandInServer aServer)
        {
            _Server = aServer;
        }

        [Fact]
        public void ListProjectsGivesNamesAndDecodedImages()
        {
            List<LantadexProject> rs = _Server.Api().ListProjects();

            // Assert.Equal compares the sequences in order, so the server must list Sales before
            // Support.
            Assert.Equal(new[] { "Sales", "Support" }, rs.Select(t => t.Name));
            Assert.Equal(new[] { 16, 8 }, new[] { rs[0].Image.Width, rs[0].Image.Height });
            Assert.Equal(new[] { 8, 4 }, new[] { rs[1].Image.Width, rs[1].Image.Height });
        }

        [Fact]
        public void ListObjectsGivesTypesAndCategories()
        {
            // ToDictionary keys the objects by Name and would throw if a project listed two
            // objects with the same name.
            Dictionary<string, LantadexObject> rs = _Server.Api().ListObjects("Sales").ToDictionary(t => t.Name);

            Assert.Equal(LantadexObjectType.DataEntry, rs["Orders"].ObjectType);
            Assert.Equal(LantadexObjectType.Report, rs["MonthlySales"].ObjectType);
            Assert.Equal(LantadexObjectType.Dashboard, rs["SalesChart"].ObjectType);
            Assert.Equal(LantadexObjectType.Function, rs["Greet"].ObjectType);
            Assert.Equal("Reports", rs["MonthlySales"].Category);
            Assert.Equal(4, rs["Orders"].Image.Width);
            // An object without an image is still listed, with no Image
            Assert.Null(rs["Clients"].Image);
            // A project with no objects gives an empty list rather than an error.
            Assert.Empty(_Server.Api().ListObjects("Support"));
        }

        [Fact]
        public void ListDashboardsGivesTheChartType()
        {
            LantadexDashboardObject rs = Assert.Single(_Server.Api().ListDashboards("Sales"));

            Assert.Equal("SalesChart", rs.Name);
            Assert.Equal(LantadexChartType.Bar, rs.ChartType);
            Assert.Equal(LantadexObjectType.Dashboard, rs.ObjectType);
        }

        [Fact]
        public void ServerErrorsAreThrownWithTheServersText()
        {
            // Assert.Throws<Exception> matches the exact type, so a derived exception from the API
            // would fail this check, and the message must be the server's text unchanged.
            Exception rs = Assert.Throws<Exception>(() => _Server.Api("admin", "wrong").ListProjects());
            Assert.Equal("Wrong user or password", rs.Message);

            rs = Assert.Throws<Exception>(() => _Server.Api().ListObjects("Nope"));
            Assert.Equal("Unknown project: Nope", rs.Message);
        }
    }
}
