/*
 * A plugin that recalculates a purchase order's invoice count whenever it runs on an invoice
 * record that names a parent purchase order. It reads the target record from the execution context
 * and counts every new_poinvoice that points to the same order. It then writes that count into the
 * order's inv_invoicecount field. Any failure during these steps is rethrown as a plugin
 * exception.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Crm.Sdk.Samples
{
    public class POInvoiceCreation : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // Only an Entity target is handled, so messages whose Target is a reference or is
            // absent do nothing.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // The service acts as context.UserId, so the query and the update need that user's
                // privileges.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
                try
                {
                    Entity poInvoice = (Entity)context.InputParameters["Target"];
                    // An invoice with no purchase order, or an update that leaves the lookup out,
                    // has no invoice count to change.
                    if (!poInvoice.Attributes.Contains("new_parent_poid") || poInvoice.Attributes["new_parent_poid"] == null)
                    {
                        return;
                    }
                    var poInvoiceId = poInvoice.Attributes["new_poinvoiceid"].ToString();
                    // The cast assumes new_parent_poid is a lookup; a missing or null value has
                    // returned above.
                    var parentpoid = ((EntityReference)poInvoice.Attributes["new_parent_poid"]).Id.ToString();
                    // The query matches each new_poinvoice whose parent lookup equals the order
                    // id, and fetches one column because only the row count is used.
                    QueryExpression query = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "new_poinvoice",
                        ColumnSet = new ColumnSet("new_parent_poid"),
                        Criteria =
                        {
                            Filters =
                            {
                              new FilterExpression
                              {
                                  FilterOperator = LogicalOperator.And,
                                  Conditions =
                                    {
                                      new ConditionExpression("new_parent_poid",ConditionOperator.Equal, parentpoid),
                                    }
                              }
                            }
                        }
                    };
                    // The count is the number of rows this single RetrieveMultiple call returns.
                    var collection = service.RetrieveMultiple(query).Entities;
                    decimal invoicecount = 0;
                    // Both branches give collection.Count, so three linked invoices store 3 and
                    // none stores 0.
                    if (collection.Count > 0)
                    {
                        invoicecount = collection.Count;
                    }
                    else
                    {
                        invoicecount = 0;
                    }
                    // Fetching only inv_invoicecount keeps the update small.
                    var purchaseOrder = service.Retrieve("new_purchaseorder", new Guid(parentpoid), new ColumnSet(new string[] { "inv_invoicecount" }));
                    purchaseOrder["inv_invoicecount"] = invoicecount;
                    service.Update(purchaseOrder);
                }
                catch (Exception e)
                {
                    // Failures from the lookup cast, query or update all end here, with the
                    // original exception kept as the inner one.
                    throw new InvalidPluginExecutionException($"Handling custom exception : {e.Message}", e);
                }
            }
        }
    }
}
