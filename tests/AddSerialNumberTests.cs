/*
 * Checks the serial-number plug-in on a stock-movement Create. An inward movement, flagged by
 * either source column, is expected to make one in-stock serial-number record and one inward
 * tracking row for each entry of its JSON list. An outward movement is expected to clear the
 * in-stock and fulfilled flags of the records it names by id and to add outward tracking rows for
 * them. An inward list that is not JSON must throw and leave both tables empty. Each case builds
 * its target with Movement and runs it through PluginTest's Run on a fresh store.
 */
using System;
using System.Linq;
using addSerialNumbers;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace InventoryPlugins.Tests
{
    public class AddSerialNumberTests : PluginTest
    {
        /// <summary>
        /// No product, supplier, warehouse or movement record is added for these ids; they appear
        /// only inside the target and its references.
        /// </summary>
        private readonly Guid productId = Guid.NewGuid();
        private readonly Guid supplierId = Guid.NewGuid();
        private readonly Guid warehouseId = Guid.NewGuid();
        private readonly Guid stockTrackingId = Guid.NewGuid();

        /// <summary>
        /// The target is never stored: it carries its own primary key, sets the column named by
        /// source to true, and keeps the serial list as the raw string given.
        /// </summary>
        private Entity Movement(string source, bool inward, string serialNumbers)
        {
            return new Entity("sm_stocktracking", stockTrackingId)
            {
                ["sm_stocktrackingid"] = stockTrackingId,
                ["inv_productid"] = Ref("product", productId),
                ["inv_supplier"] = Ref("new_supplier", supplierId),
                ["inv_warehouse"] = Ref("inv_warehouse", warehouseId),
                [source] = true,
                ["inv_isinwardoroutward"] = inward,
                ["inv_serialnumberslist"] = serialNumbers,
            };
        }

        [Theory]
        [InlineData("inv_isfromproductconfiguration")]
        [InlineData("inv_isfrompoinvoicecompleted")]
        public void An_inward_movement_creates_its_serial_numbers_in_stock_with_an_inward_tracking_row_each(string source)
        {
            // The list holds two entries, so two serial records are expected, named with an SNO-
            // prefix and in list order, as All returns rows in creation order.
            Run(new addSerialNumber(), Movement(source, true, "[\"A1\",\"B2\"]"), "Create");

            var serialNumbers = All("inv_serialnumbers");
            Assert.Equal(new[] { "SNO-A1", "SNO-B2" }, serialNumbers.Select(s => (string)s["inv_name"]));
            Assert.All(serialNumbers, s =>
            {
                Assert.True((bool)s["inv_instock"]);
                Assert.Equal(stockTrackingId, ((EntityReference)s["inv_stocktrackingid"]).Id);
                Assert.Equal(productId, ((EntityReference)s["inv_productid"]).Id);
            });
            var tracking = All("inv_serialnumbertracking");
            // Tracking rows must pair one-for-one with the serial records in creation order, each
            // pointing at its record's id.
            Assert.Equal(serialNumbers.Select(s => s.Id), tracking.Select(t => ((EntityReference)t["inv_serialnumberid"]).Id));
            Assert.All(tracking, t => Assert.True((bool)t["inv_isinward"]));
            Assert.Equal(new[] { "A1", "B2" }, tracking.Select(t => (string)t["inv_serialnumber"]));
        }

        [Fact]
        public void An_outward_movement_takes_its_serial_numbers_out_of_stock_with_an_outward_tracking_row_each()
        {
            // The outward case needs existing records to act on: both start in stock and
            // fulfilled, and the asserts expect both flags turned false.
            Guid a1 = Add("inv_serialnumbers", ("inv_serialnumber", "A1"), ("inv_instock", true), ("inv_isorderfulfilled", true));
            Guid b2 = Add("inv_serialnumbers", ("inv_serialnumber", "B2"), ("inv_instock", true), ("inv_isorderfulfilled", true));
            Entity movement = Movement("inv_isfromproductconfiguration", false, "[\"A1\",\"B2\"]");
            // Concatenating a Guid gives its hyphenated text, so this column holds a JSON array of
            // the two ids in the same order as the serial list.
            movement["inv_serialnumberids"] = "[\"" + a1 + "\",\"" + b2 + "\"]";

            Run(new addSerialNumber(), movement, "Create");

            Assert.All(new[] { Get("inv_serialnumbers", a1), Get("inv_serialnumbers", b2) }, s =>
            {
                Assert.False((bool)s["inv_instock"]);
                Assert.False((bool)s["inv_isorderfulfilled"]);
                Assert.Equal(stockTrackingId, ((EntityReference)s["inv_stocktrackingid"]).Id);
            });
            var tracking = All("inv_serialnumbertracking");
            Assert.Equal(new[] { a1, b2 }, tracking.Select(t => ((EntityReference)t["inv_serialnumberid"]).Id));
            Assert.Equal(new[] { "A1", "B2" }, tracking.Select(t => (string)t["inv_serialnumber"]));
            Assert.All(tracking, t => Assert.False((bool)t["inv_isinward"]));
        }

        [Fact]
        public void An_inward_list_that_is_not_JSON_throws_and_creates_nothing()
        {
            // "A1,B2" is plain comma-separated text, not a JSON array, so the list cannot be read
            // and the plug-in's wrapped exception is expected.
            var error = Assert.Throws<InvalidPluginExecutionException>(() =>
                Run(new addSerialNumber(), Movement("inv_isfromproductconfiguration", true, "A1,B2"), "Create"));

            Assert.StartsWith("Handling custom exception : ", error.Message);
            // Nothing may be created before the failure, so both tables must still be empty
            // afterwards.
            Assert.Empty(All("inv_serialnumbers"));
            Assert.Empty(All("inv_serialnumbertracking"));
        }
    }
}
