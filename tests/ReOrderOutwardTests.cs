/*
 * Checks the reorder plug-in run on a product update. When stock is below the reorder quantity, it
 * should create the next PO-n purchase order for the product's supplier, with one line for the
 * reorder quantity priced from the product's price row, and mail the configured users. Other cases
 * cover a product with no price row, stock that rounds up to the reorder quantity, and a newest
 * order number that is not of the PO-n form.
 */
using System;
using System.Linq;
using Microsoft.Crm.Sdk.Samples;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace InventoryPlugins.Tests
{
    public class ReOrderOutwardTests : PluginTest
    {
        private readonly Guid supplierId = Guid.NewGuid();

        /// <summary>
        /// Every product has a reorder quantity of 5 and the test's supplier; a priced product also
        /// gets a price row of 12.50.
        /// </summary>
        private Guid Product(decimal stock, bool priced = true)
        {
            Guid productId = Add("product",
                ("name", "Desk lamp"), ("sm_managestock", true), ("new_stock", stock),
                ("new_isminimumstockenable", true), ("inv_enablereordering", true), ("inv_reorderquantity", 5m),
                ("inv_supplierid", Ref("new_supplier", supplierId)));
            if (priced)
            {
                Add("productpricelevel", ("productid", Ref("product", productId)), ("amount", new Money(12.50m)));
            }
            return productId;
        }

        private void Reorder(Guid productId)
        {
            // The target carries only the product's key, so the plug-in has to read stock and
            // settings from the store.
            Run(new ReOrder_Outward(), new Entity("product", productId) { ["productid"] = productId });
        }

        [Fact]
        public void Stock_below_the_reorder_quantity_raises_the_next_purchase_order_and_mails_it()
        {
            Guid productId = Product(3m);
            // PO-99 is created before PO-41, so expecting PO-42 means the number follows the most
            // recently created order, not the highest number.
            Add("new_purchaseorder", ("new_ponumber", "PO-99"));
            Add("new_purchaseorder", ("new_ponumber", "PO-41"));
            Guid buyer = Add("systemuser", ("fullname", "Dana Buyer"));
            Guid manager = Add("systemuser", ("fullname", "Sam Manager"));
            Add("inv_pluginconfiguration", ("inv_ismailenabled", true), ("inv_reorderingemailuserids", buyer + "," + manager));

            Reorder(productId);

            Entity order = All("new_purchaseorder").Single(p => (string)p["new_ponumber"] == "PO-42");
            // The amount is the reorder quantity times the price row: 5 × 12.50 = 62.50.
            Assert.Equal(62.50m, ((Money)order["new_amount"]).Value);
            Assert.Equal(supplierId, ((EntityReference)order["new_parent_supplierid"]).Id);
            Entity line = Assert.Single(All("new_purchase_order_product"));
            Assert.Equal(5m, line["new_poproductquantity"]);
            Assert.Equal(order.Id, ((EntityReference)line["new_parent_poid"]).Id);
            Assert.Equal(productId, ((EntityReference)line["inv_productid"]).Id);
            Entity email = Assert.Single(All("email"));
            Assert.Equal(3, ((OptionSetValue)email["statuscode"]).Value);
            Assert.Equal(new[] { buyer, manager }, Recipients(email).Select(r => r.Id));
            Assert.Contains("Desk lamp", (string)email["description"]);
            Assert.Contains("PO-42", (string)email["description"]);
        }

        [Fact]
        public void A_product_without_a_price_row_still_gets_its_purchase_order_and_line()
        {
            Guid productId = Product(3m, priced: false);

            Reorder(productId);

            Entity order = Assert.Single(All("new_purchaseorder"));
            // Without a price row the order's amount is expected to be 0 and the line to have no
            // price column at all.
            Assert.Equal(0m, ((Money)order["new_amount"]).Value);
            Entity line = Assert.Single(All("new_purchase_order_product"));
            Assert.Equal(5m, line["new_poproductquantity"]);
            Assert.False(line.Contains("new_poproductprice"));
        }

        [Fact]
        public void Stock_that_rounds_up_to_the_reorder_quantity_raises_no_order()
        {
            // Stock of 4.996 is below 5 only before rounding; rounded, as the test name states, it
            // equals the reorder quantity, so no purchase order is expected.
            Guid productId = Product(4.996m);

            Reorder(productId);

            Assert.Empty(All("new_purchaseorder"));
        }

        [Fact]
        public void A_newest_purchase_order_not_numbered_PO_n_throws()
        {
            Guid productId = Product(3m);
            Add("new_purchaseorder", ("new_ponumber", "PO-41"));
            // This order is the newest and its number is not of the PO-n form; the expected error
            // ends with IndexOutOfRangeException's message.
            Add("new_purchaseorder", ("new_ponumber", "Order 42"));

            var error = Assert.Throws<InvalidPluginExecutionException>(() => Reorder(productId));

            Assert.EndsWith("Index was outside the bounds of the array.", error.Message);
        }
    }
}
