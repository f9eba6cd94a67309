/*
 * Checks the invoice plug-in on Create: it should set a purchase order's inv_invoicecount to the
 * number of invoices that point at it, leave every order alone for an invoice with no purchase
 * order, and throw a wrapped error when the referenced order does not exist.
 */
using System;
using Microsoft.Crm.Sdk.Samples;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace InventoryPlugins.Tests
{
    public class POInvoiceCreationTests : PluginTest
    {
        [Fact]
        public void A_new_invoice_sets_the_count_of_its_purchase_orders_invoices()
        {
            Guid purchaseOrder = Add("new_purchaseorder", ("new_ponumber", "PO-1"), ("inv_invoicecount", 0m));
            Guid other = Add("new_purchaseorder", ("new_ponumber", "PO-2"), ("inv_invoicecount", 0m));
            Add("new_poinvoice", ("new_parent_poid", Ref("new_purchaseorder", purchaseOrder)));
            Add("new_poinvoice", ("new_parent_poid", Ref("new_purchaseorder", purchaseOrder)));
            Add("new_poinvoice", ("new_parent_poid", Ref("new_purchaseorder", other)));
            // The invoice being run is already stored, so the expected count of 3 is the two
            // earlier invoices plus this one, while the invoice on PO-2 must not be counted.
            Guid invoice = Add("new_poinvoice", ("new_parent_poid", Ref("new_purchaseorder", purchaseOrder)));

            Run(new POInvoiceCreation(), Get("new_poinvoice", invoice), "Create");

            Assert.Equal(3m, Get("new_purchaseorder", purchaseOrder)["inv_invoicecount"]);
            // The other order keeps 0, so only the run invoice's own purchase order may be
            // updated.
            Assert.Equal(0m, Get("new_purchaseorder", other)["inv_invoicecount"]);
        }

        [Fact]
        public void An_invoice_without_a_purchase_order_is_saved_and_counts_nothing()
        {
            Guid purchaseOrder = Add("new_purchaseorder", ("new_ponumber", "PO-1"), ("inv_invoicecount", 0m));
            Guid invoice = Add("new_poinvoice", ("new_name", "INV-1"));

            Run(new POInvoiceCreation(), Get("new_poinvoice", invoice), "Create");

            Assert.Equal(0m, Get("new_purchaseorder", purchaseOrder)["inv_invoicecount"]);
        }

        [Fact]
        public void An_invoice_whose_purchase_order_does_not_exist_throws()
        {
            // The reference points at a new Guid with no record, so reading that order fails in
            // the store and is expected to surface as InvalidPluginExecutionException.
            Guid invoice = Add("new_poinvoice", ("new_parent_poid", Ref("new_purchaseorder", Guid.NewGuid())));

            var error = Assert.Throws<InvalidPluginExecutionException>(() => Run(new POInvoiceCreation(), Get("new_poinvoice", invoice), "Create"));

            Assert.StartsWith("Handling custom exception : ", error.Message);
        }
    }
}
