/*
 * Exercises the stock plug-in that runs when a sales order's status changes, against an order
 * totalling 210 that is built fresh for each test. Each test seeds products, order lines,
 * warehouse links, supplier tracking or linked serial numbers. It then calls SetStatus, which
 * writes the new status to the stored order before running the plug-in, and asserts on the rows
 * left behind. Fulfilment tests read sm_stocktracking rows of the order transfer type.
 * Cancellation tests fulfil first and then cancel, so they see both sets of rows and can check
 * that the figures return to their starting values.
 */
using System;
using System.Linq;
using Microsoft.Crm.Sdk.Samples;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace InventoryPlugins.Tests
{
    public class StockPluginUpdateTests : PluginTest
    {
        /// <summary>
        /// Status code values passed to SetStatus; the cancellation tests apply Canceled after
        /// Fulfilled.
        /// </summary>
        private const int Fulfilled = 100001;
        private const int Canceled = 4;

        /// <summary>
        /// Set in the constructor; Tracking filters stock movements by orderType or cancelType to
        /// tell fulfilment rows from cancellation rows.
        /// </summary>
        private readonly Guid orderId;
        private readonly Guid orderType;
        private readonly Guid cancelType;
        /// <summary>
        /// Warehouses and suppliers are index-matched: SplitLine pairs warehouses[i] with
        /// suppliers[i] in both the link JSON and the supplier tracking rows, and the assertions
        /// compare them in that order.
        /// </summary>
        private readonly Guid[] warehouses = { Guid.NewGuid(), Guid.NewGuid() };
        private readonly Guid[] suppliers = { Guid.NewGuid(), Guid.NewGuid() };

        public StockPluginUpdateTests()
        {
            // The order total of 210 is the amount expected on the credit and debit transactions.
            orderId = Add("salesorder",
                ("name", "Lamps"), ("ordernumber", "ORD-01001"), ("totalamount", new Money(210m)),
                ("customerid", new EntityReference("account", Guid.NewGuid()) { Name = "Contoso Ltd" }),
                ("owninguser", Ref("systemuser", UserId)));
            orderType = Add("sm_transfertype", ("sm_code", "code-order"));
            cancelType = Add("sm_transfertype", ("sm_code", "code-ordercancle"));
            // Turns on inv_iscreditdebitenabled, under which fulfilment is expected to write one
            // credit and cancellation one debit.
            Add("inv_pluginconfiguration", ("inv_iscreditdebitenabled", true));
        }

        private Guid Product(bool hasSerialNumber = false)
        {
            // Starting figures of 10 in stock, 40 outward and 50 inward are the baseline for the
            // assertions: fulfilling 7 gives 3 and 47, and cancelling afterwards gives back 10 and
            // 57.
            return Add("product", ("name", "Desk lamp"), ("sm_managestock", true), ("inv_hasserialnumber", hasSerialNumber),
                ("new_stock", 10m), ("sm_totaloutward", 40m), ("sm_totalinward", 50m));
        }

        /// <summary>A line of 7, its warehouse link splitting it 4 and 3, and each supplier's tracked stock.</summary>
        private (Guid Product, Guid[] SupplierTracking) SplitLine()
        {
            Guid productId = Product();
            Line(orderId, productId, 7m);
            // Builds one JSON object per warehouse. For example, index 0 gives WarehouseId
            // warehouses[0], WarehouseName W0, SelectedQty 4 and SupplierId suppliers[0]; the
            // quantities 4 and 3 sum to the line's 7.
            string json = "[" + string.Join(",", new[] { 4, 3 }.Select((quantity, i) =>
                "{\"WarehouseId\":\"" + warehouses[i] + "\",\"WarehouseName\":\"W" + i + "\",\"SelectedQty\":" + quantity + ",\"SupplierId\":\"" + suppliers[i] + "\"}")) + "]";
            Add("inv_linkorderproductwarehouse", ("inv_order", Ref("salesorder", orderId)), ("inv_productid", Ref("product", productId)),
                ("inv_quantity", 7m), ("inv_warehouselinkjson", json));
            // One supplier tracking row of 20 per warehouse and supplier pair, so fulfilment
            // should leave 16 and 17, and cancellation should bring both back to 20.
            Guid[] supplierTracking = Enumerable.Range(0, 2).Select(i => Add("inv_suppliertracking",
                ("inv_productid", Ref("product", productId)), ("inv_warehouseid", Ref("inv_warehouse", warehouses[i])),
                ("inv_supplierid", Ref("new_supplier", suppliers[i])), ("inv_quantity", 20m))).ToArray();
            return (productId, supplierTracking);
        }

        /// <summary>Serial numbers A1, linked to the order with no warehouse, and B2, linked in warehouse 1.</summary>
        private Guid[] LinkedSerialNumbers(Guid productId)
        {
            return new[] { "A1", "B2" }.Select((serial, i) =>
            {
                Guid serialId = Add("inv_serialnumbers", ("inv_serialnumber", serial), ("inv_instock", true), ("inv_isorderfulfilled", false), ("inv_islinked", true));
                Guid link = Add("inv_linkedserialnumbers", ("inv_orderid", Ref("salesorder", orderId)), ("inv_productid", Ref("product", productId)),
                    ("inv_serialnumberid", Ref("inv_serialnumbers", serialId)), ("inv_linkedserialnumber", serial));
                // Only the second serial, B2, gets a warehouse, so its serial tracking row is
                // expected to carry warehouses[1] while A1's carries none.
                if (i > 0)
                {
                    Service.Update(new Entity("inv_linkedserialnumbers", link) { ["inv_warehouse"] = Ref("inv_warehouse", warehouses[i]) });
                }
                return serialId;
            }).ToArray();
        }

        private Guid?[] SerialTrackingWarehouses(bool inward)
        {
            // Returns, in stored order, the warehouse id of each serial tracking row with the
            // given direction, or null where the row has no inv_warehouse; the cast requires every
            // row to carry inv_isinward.
            return All("inv_serialnumbertracking").Where(t => (bool)t["inv_isinward"] == inward)
                .Select(t => t.Contains("inv_warehouse") ? ((EntityReference)t["inv_warehouse"]).Id : (Guid?)null).ToArray();
        }

        /// <summary>The platform sets the order's status, then runs the plug-in on it.</summary>
        private void SetStatus(int statusCode)
        {
            Service.Update(new Entity("salesorder", orderId) { ["statuscode"] = new OptionSetValue(statusCode) });
            // The target holds only the id and the new status; the order's other fields are on the
            // stored record, which already has the new status from the update above.
            Run(new StockPluginUpdate(), new Entity("salesorder", orderId) { ["salesorderid"] = orderId, ["statuscode"] = new OptionSetValue(statusCode) });
        }

        private Entity[] Tracking(Guid transferType)
        {
            // Stock movements whose sm_typecode points at the given transfer type; the cast
            // requires every sm_stocktracking row to have a type code.
            return All("sm_stocktracking").Where(t => ((EntityReference)t["sm_typecode"]).Id == transferType).ToArray();
        }

        [Fact]
        public void Fulfilling_takes_the_line_from_stock_split_over_its_warehouses_and_suppliers_and_credits_the_total()
        {
            var (productId, supplierTracking) = SplitLine();

            SetStatus(Fulfilled);

            Entity product = Get("product", productId);
            // The expectation is a double, and Assert.Equal compares the boxed values, so the
            // stored stock must be the double 3 (10 - 7) rather than a decimal; outward becomes 40
            // + 7 = 47.
            Assert.Equal(3.0, product["new_stock"]);
            Assert.Equal(47.0, product["sm_totaloutward"]);
            Entity[] tracking = Tracking(orderType);
            // One movement per warehouse split, in JSON order: 4 from warehouses[0] with
            // suppliers[0], then 3 from warehouses[1] with suppliers[1].
            Assert.Equal(new[] { 4m, 3m }, tracking.Select(t => (decimal)t["sm_quantity"]));
            Assert.Equal(warehouses, tracking.Select(t => ((EntityReference)t["inv_warehouse"]).Id));
            Assert.Equal(suppliers, tracking.Select(t => ((EntityReference)t["inv_supplier"]).Id));
            Assert.All(tracking, t => Assert.Equal(orderId, ((EntityReference)t["inv_orderid"]).Id));
            // Each supplier's tracked 20 drops by its share: 20 - 4 = 16 and 20 - 3 = 17.
            Assert.Equal(new[] { 16m, 17m }, supplierTracking.Select(id => (decimal)Get("inv_suppliertracking", id)["inv_quantity"]));
            // Exactly one credit is expected, for the order total of 210.
            Entity credit = Assert.Single(All("inv_creditdebittransaction"));
            Assert.Equal("Credit", credit["inv_creditordebit"]);
            Assert.Equal(210m, ((Money)credit["inv_amount"]).Value);
        }

        [Fact]
        public void Fulfilling_a_serial_numbered_line_takes_its_linked_serial_numbers_out_of_stock()
        {
            Guid productId = Product(hasSerialNumber: true);
            Line(orderId, productId, 2m);
            Guid[] serialIds = LinkedSerialNumbers(productId);

            SetStatus(Fulfilled);

            // The line has no warehouse link, so a single movement for the line's full quantity of
            // 2 is expected.
            Entity tracking = Assert.Single(Tracking(orderType));
            Assert.Equal(2m, tracking["sm_quantity"]);
            Assert.All(serialIds.Select(id => Get("inv_serialnumbers", id)), s =>
            {
                Assert.False((bool)s["inv_instock"]);
                Assert.True((bool)s["inv_isorderfulfilled"]);
                Assert.Equal(tracking.Id, ((EntityReference)s["inv_stocktrackingid"]).Id);
            });
            // One serial tracking row per linked serial, in the same order as serialIds and all
            // marked inward; their warehouses follow the links, none for A1 and warehouses[1] for
            // B2.
            var serialTracking = All("inv_serialnumbertracking");
            Assert.Equal(serialIds, serialTracking.Select(t => ((EntityReference)t["inv_serialnumberid"]).Id));
            Assert.All(serialTracking, t => Assert.True((bool)t["inv_isinward"]));
            Assert.Equal(new Guid?[] { null, warehouses[1] }, SerialTrackingWarehouses(true));
        }

        [Fact]
        public void Fulfilling_an_order_whose_owner_has_no_yomi_name_moves_the_stock()
        {
            // The new owner has only a full name, and the test passes if fulfilment still reaches
            // the stock update.
            Guid owner = Add("systemuser", ("fullname", "Kim Owner"));
            Service.Update(new Entity("salesorder", orderId) { ["owninguser"] = Ref("systemuser", owner) });
            var (productId, _) = SplitLine();

            SetStatus(Fulfilled);

            Assert.Equal(3.0, Get("product", productId)["new_stock"]);
        }

        [Fact]
        public void Fulfilling_a_bundle_of_2_holding_a_component_of_3_takes_6_from_the_components_stock()
        {
            // The id returned by Line ties the component line (product type 3) to the bundle line
            // (product type 2); the bundle product has no stock fields.
            Guid bundleLine = Line(orderId, Add("product", ("name", "Lamp set")), 2m, productType: 2);
            Guid componentId = Product();
            Line(orderId, componentId, 3m, productType: 3, bundleLine: bundleLine);

            SetStatus(Fulfilled);

            // The component's stock drops by bundle quantity times component quantity: 10 - 2 × 3
            // = 4.
            Assert.Equal(4.0, Get("product", componentId)["new_stock"]);
        }

        [Fact]
        public void Cancelling_a_fulfilled_order_gives_the_stock_back_to_the_product_and_its_suppliers_and_debits_the_total()
        {
            var (productId, supplierTracking) = SplitLine();
            SetStatus(Fulfilled);

            SetStatus(Canceled);

            Entity product = Get("product", productId);
            // Stock returns to 3 + 7 = 10 and inward rises to 50 + 7 = 57; the cancel movements
            // repeat the 4 and 3 split, and the supplier rows go back to 20.
            Assert.Equal(10.0, product["new_stock"]);
            Assert.Equal(57.0, product["sm_totalinward"]);
            Assert.Equal(new[] { 4m, 3m }, Tracking(cancelType).Select(t => (decimal)t["sm_quantity"]));
            Assert.Equal(new[] { 20m, 20m }, supplierTracking.Select(id => (decimal)Get("inv_suppliertracking", id)["inv_quantity"]));
            // The credit from fulfilment comes first, then the debit from cancellation.
            Assert.Equal(new[] { "Credit", "Debit" }, All("inv_creditdebittransaction").Select(e => e["inv_creditordebit"]));
            Assert.True(Get("salesorder", orderId).Contains("inv_canceleddate"));
        }

        [Fact]
        public void Cancelling_passes_over_a_product_whose_stock_is_not_managed()
        {
            var (productId, _) = SplitLine();
            // A second line whose product lacks sm_managestock; the managed product's stock must
            // still return to 10 after cancellation.
            Line(orderId, Add("product", ("name", "Gift card"), ("new_stock", 10m)), 1m);
            SetStatus(Fulfilled);

            SetStatus(Canceled);

            Assert.Equal(10.0, Get("product", productId)["new_stock"]);
        }

        [Fact]
        public void Cancelling_a_fulfilled_serial_numbered_line_puts_its_serial_numbers_back_in_stock_as_cancelled()
        {
            Guid productId = Product(hasSerialNumber: true);
            Line(orderId, productId, 2m);
            Guid[] serialIds = LinkedSerialNumbers(productId);
            SetStatus(Fulfilled);

            SetStatus(Canceled);

            Entity tracking = Assert.Single(Tracking(cancelType));
            Assert.All(serialIds.Select(id => Get("inv_serialnumbers", id)), s =>
            {
                Assert.True((bool)s["inv_instock"]);
                Assert.True((bool)s["inv_isordercanceled"]);
                Assert.False((bool)s["inv_islinked"]);
                Assert.Equal(tracking.Id, ((EntityReference)s["inv_stocktrackingid"]).Id);
            });
            // Two inward rows from fulfilment are followed by two outward rows from cancellation,
            // and the outward rows carry null and then warehouses[1], as their links do.
            Assert.Equal(new[] { true, true, false, false }, All("inv_serialnumbertracking").Select(t => (bool)t["inv_isinward"]));
            Assert.Equal(new Guid?[] { null, warehouses[1] }, SerialTrackingWarehouses(false));
        }

        [Fact]
        public void Cancelling_an_order_never_fulfilled_moves_no_stock_but_dates_the_cancellation()
        {
            var (productId, _) = SplitLine();

            SetStatus(Canceled);

            // Untouched stock keeps the decimal 10 set by Product, unlike the double that a
            // movement leaves behind.
            Assert.Equal(10m, Get("product", productId)["new_stock"]);
            Assert.Empty(All("sm_stocktracking"));
            Assert.Empty(All("inv_creditdebittransaction"));
            // No account row is created from the order's customer reference.
            Assert.Empty(All("account"));
            Assert.True(Get("salesorder", orderId).Contains("inv_canceleddate"));
        }
    }
}
