/*
 * Exercises the validation plug-in that can refuse an order's status change, using one order
 * numbered ORD-01001 per test. Each test seeds lines, products, serial number links, warehouse
 * links, configuration or purchase orders. Validate then runs the plug-in with a target holding
 * only the id and the status. A pass is a run that throws nothing, while Rejection captures the
 * InvalidPluginExecutionException message, which is checked with EndsWith or Contains so that any
 * prefix is left unchecked.
 */
using System;
using Microsoft.Crm.Sdk.Samples;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace InventoryPlugins.Tests
{
    public class ValidateInventorySalesOrderTests : PluginTest
    {
        /// <summary>
        /// Status code values passed to Validate; PartlyFulfilled is checked alongside Fulfilled
        /// for the stock rule.
        /// </summary>
        private const int Fulfilled = 100001;
        private const int PartlyFulfilled = 100002;
        private const int Canceled = 4;

        private readonly Guid orderId;

        public ValidateInventorySalesOrderTests()
        {
            // The order number is the string that purchase orders point back to through
            // new_salesorderid.
            orderId = Add("salesorder", ("ordernumber", "ORD-01001"), ("name", "Lamps"));
        }

        private Guid Product(decimal stock, bool hasSerialNumber = false)
        {
            // Every product built here manages stock, and its stock is what the ordered quantity
            // is compared with.
            return Add("product", ("name", "Desk lamp"), ("sm_managestock", true), ("new_stock", stock), ("inv_hasserialnumber", hasSerialNumber));
        }

        private void Validate(int statusCode)
        {
            Run(new ValidateInventorySalesOrder(), new Entity("salesorder", orderId) { ["salesorderid"] = orderId, ["statuscode"] = new OptionSetValue(statusCode) });
        }

        private string Rejection(int statusCode)
        {
            // Fails the test unless the run throws InvalidPluginExecutionException, and returns
            // that exception's message for the caller's text check.
            return Assert.Throws<InvalidPluginExecutionException>(() => Validate(statusCode)).Message;
        }

        [Fact]
        public void Fulfilling_with_enough_stock_and_no_purchase_orders_passes()
        {
            // Stock of 7 for a line of 7: an exact match passes.
            Line(orderId, Product(7m), 7m);

            Validate(Fulfilled);
        }

        [Theory]
        [InlineData(Fulfilled)]
        [InlineData(PartlyFulfilled)]
        public void Fulfilling_with_too_little_stock_is_refused(int statusCode)
        {
            // Stock of 6 for a line of 7 is refused under both status codes.
            Line(orderId, Product(6m), 7m);

            Assert.EndsWith("There is not sufficient stock to fulfill order.", Rejection(statusCode));
        }

        [Fact]
        public void Fulfilling_a_serial_numbered_product_needs_a_linked_serial_number_per_unit()
        {
            Guid productId = Product(10m, hasSerialNumber: true);
            Line(orderId, productId, 2m);
            // Only one serial number is linked for a line of 2, so fulfilment is refused.
            Add("inv_linkedserialnumbers", ("inv_orderid", Ref("salesorder", orderId)), ("inv_productid", Ref("product", productId)), ("inv_linkedserialnumber", "A1"));

            Assert.EndsWith("The serial numbers linked must be same as that of the order quantity.", Rejection(Fulfilled));
        }

        [Fact]
        public void Fulfilling_with_warehouses_enabled_needs_a_warehouse_for_each_product()
        {
            // With warehouses enabled, only the first of the two products gets a link row, so the
            // second product leaves the order refused.
            Add("inv_pluginconfiguration", ("inv_iswarehouseenabled", true));
            Guid linked = Product(10m);
            Line(orderId, linked, 2m);
            Line(orderId, Product(10m), 3m);
            Add("inv_linkorderproductwarehouse", ("inv_order", Ref("salesorder", orderId)), ("inv_productid", Ref("product", linked)), ("inv_quantity", 2m));

            Assert.EndsWith("Please select warehouse for each product.", Rejection(Fulfilled));
        }

        [Theory]
        [InlineData(6, true)]
        [InlineData(5, false)]
        public void A_bundle_of_2_holding_a_component_of_3_counts_6_against_the_components_stock(int stock, bool passes)
        {
            // The component needs 2 × 3 = 6, so stock of 6 passes and stock of 5 is refused.
            Guid bundleLine = Line(orderId, Add("product", ("name", "Lamp set")), 2m, productType: 2);
            Line(orderId, Product(stock), 3m, productType: 3, bundleLine: bundleLine);

            if (passes)
            {
                Validate(Fulfilled);
            }
            else
            {
                Assert.EndsWith("There is not sufficient stock to fulfill order.", Rejection(Fulfilled));
            }
        }

        [Fact]
        public void A_component_whose_bundle_row_is_missing_counts_its_own_quantity()
        {
            Line(orderId, Add("product", ("name", "Lamp set")), 2m, productType: 2);
            // bundleLine points at no existing line, so the component counts only its own 3
            // against a stock of 2 and is refused.
            Line(orderId, Product(2m), 3m, productType: 3, bundleLine: Guid.NewGuid());

            Assert.EndsWith("There is not sufficient stock to fulfill order.", Rejection(Fulfilled));
        }

        [Fact]
        public void Fulfilling_an_order_with_no_lines_and_an_open_purchase_order_is_refused()
        {
            // A purchase order matched by order number with status New refuses fulfilment even
            // though the order has no lines.
            Add("new_purchaseorder", ("new_salesorderid", "ORD-01001"), ("new_status", "New"));

            Assert.Contains("must be either cancelled or completed", Rejection(Fulfilled));
        }

        [Fact]
        public void Fulfilling_with_one_completed_and_one_canceled_purchase_order_is_refused()
        {
            // One Completed and one Canceled purchase order together still refuse fulfilment.
            Line(orderId, Product(10m), 2m);
            Add("new_purchaseorder", ("new_salesorderid", "ORD-01001"), ("new_status", "Completed"));
            Add("new_purchaseorder", ("new_salesorderid", "ORD-01001"), ("new_status", "Canceled"));

            Assert.Contains("must be either cancelled or completed", Rejection(Fulfilled));
        }

        [Fact]
        public void Cancelling_with_a_completed_purchase_order_is_refused()
        {
            // For cancellation, a Completed purchase order is refused, and the message asks for
            // every related purchase order to be cancelled.
            Add("new_purchaseorder", ("new_salesorderid", "ORD-01001"), ("new_status", "Completed"));

            Assert.EndsWith("All the PO related to this order must be cancelled.", Rejection(Canceled));
        }
    }
}
