/*
 * Raises a purchase order with one line item when a product reaching the plug-in manages stock,
 * has minimum stock and reordering switched on, and holds less rounded on-hand stock than its
 * rounded reorder quantity. Execute re-reads the product through the organization service and
 * prices the order from the product's first price-list row. It numbers the order one past the
 * newest purchase order, then creates the order and its line, which links to the order's new id.
 * If the first plug-in configuration record enables mail, a notification email is also created and
 * sent from the calling user to the users listed there. Any exception ends as
 * InvalidPluginExecutionException.
 */
#region Using Directives
using System;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
#endregion

namespace Microsoft.Crm.Sdk.Samples
{
    /// <summary>
    /// This Plug-in creates a purchase order for a product whose on-hand stock fell below its reorder quantity.
    /// </summary>
    public class ReOrder_Outward : IPlugin
    {
        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The <see cref="IServiceProvider"></see> which contains the services provided by
        /// Microsoft CRM.</param>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Extract the tracing service for use in debugging sandboxed plug-ins.
            ITracingService tracingService =(ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Obtain the execution context from the service provider.
            Microsoft.Xrm.Sdk.IPluginExecutionContext context = (Microsoft.Xrm.Sdk.IPluginExecutionContext)
                serviceProvider.GetService(typeof(Microsoft.Xrm.Sdk.IPluginExecutionContext));

            //validate
            // The InputParameters collection contains all the data passed in the message request.
            if (context.InputParameters.Contains("Target") &&
                context.InputParameters["Target"] is Entity)
            {
                // Obtain the target entity from the input paramters.
                Entity entity = (Entity)context.InputParameters["Target"];

                //Validate the Product entity
                if (entity.LogicalName != "product")
                    return;
                
                // Everything that talks to the organization service sits inside this try, so each
                // failed call, lookup or parse below ends in one of the two catch clauses.
                try
                {
                    IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)
                        serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // The service acts as the calling user (context.UserId), so that user's
                    // privileges govern every read, create and send below.
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                    // Without productid in the Target the plug-in does nothing; the id is needed
                    // both to re-read the product and to filter its price rows.
                    if (entity.Attributes.Contains("productid"))
                    {
                        // The Guid is rebuilt from the attribute's string form, so the value must
                        // print as a valid Guid, otherwise the constructor throws and the general
                        // catch reports it.
                        Guid id = new Guid(entity.Attributes["productid"].ToString());

                        // The product is re-read so the checks below use its stored values instead
                        // of only what the Target carries; a column used later but not listed here
                        // would be absent from product.Attributes.
                        Entity product = service.Retrieve(
                        "product",
                        id,
                        new ColumnSet(new string[] { "sm_managestock", "new_stock", "sm_totaloutward", "name", "inv_hasserialnumber", "new_minimumstock", "new_isminimumstockenable",
                            "inv_enablereordering","inv_reorderquantity","inv_supplierid"}));

                        // Each gate below falls through without doing anything when its attribute
                        // is missing or not true; only when all three flags pass is anything
                        // created.
                        if (product.Attributes.Contains("sm_managestock"))
                        {
                            // The flag is compared by its string form; a boolean attribute prints
                            // as "True" or "False", and this check accepts only "True", while the
                            // two flags below also accept "true".
                            string manageStock = product.Attributes["sm_managestock"].ToString();
                            if (manageStock == "True")
                            {
                                // Starts as an empty Money and keeps that value when no usable
                                // price row is found, so the order, the line and the email still
                                // get a Money to use.
                                Microsoft.Xrm.Sdk.Money reorderAmount = new Microsoft.Xrm.Sdk.Money();
                                // Check The 'Enable Reordering checkbox' is true in Inventory Tab of selected product
                                if (product.Attributes.Contains("new_isminimumstockenable"))
                                {
                                    string new_isminimumstockenable = product.Attributes["new_isminimumstockenable"].ToString();
                                    if (new_isminimumstockenable == "True" || new_isminimumstockenable=="true")
                                    {
                                        if (product.Attributes.Contains("inv_enablereordering"))
                                        {
                                            string enableReordering = product.Attributes["inv_enablereordering"].ToString();
                                            if (enableReordering == "True" || enableReordering == "true")
                                            {
                                                // The product must have a supplier set: the
                                                // attribute is read and cast to EntityReference
                                                // directly, and its id later links the new order to
                                                // a new_supplier record.
                                                Guid SupplierId = ((EntityReference)product.Attributes["inv_supplierid"]).Id;
                                                // Every order raised here starts with this status
                                                // text.
                                                string status = "New";
                                                // If On-hand stock is less than reorder quantity then add record of PO respective to Supplier and items
                                                decimal reorderQuantity = Convert.ToDecimal(product.Attributes["inv_reorderquantity"].ToString());
                                                // Math.Round to two decimals uses banker's rounding
                                                // on decimals, so 10.125 becomes 10.12 and 10.135
                                                // becomes 10.14; the rounded value is also the line
                                                // quantity and the price multiplier.
                                                decimal reorderQuantityRounded = Math.Round(reorderQuantity,2);

                                                // Like the reorder quantity, the on-hand figure goes
                                                // through ToString and back to decimal, so the
                                                // attribute must hold a numeric value.
                                                decimal onHandStock = Convert.ToDecimal(product.Attributes["new_stock"].ToString());
                                                decimal OnHandStockRounded = Math.Round(onHandStock, 2);
                                                // Strictly less than: with stock 9.50 and reorder
                                                // quantity 10.00 an order is raised, but stock of
                                                // exactly 10.00 raises none.
                                                if (OnHandStockRounded < reorderQuantityRounded)
                                                {
                                                    // Fetches the product's price-list item rows
                                                    // (productpricelevel) to find a unit price for the
                                                    // order amount.
                                                    QueryExpression queryproducts = new QueryExpression
                                                    {
                                                        EntityName = "productpricelevel",
                                                        ColumnSet = new ColumnSet(new string[] { "productid", "amount" }),
                                                        Criteria = new FilterExpression
                                                        {
                                                            FilterOperator = LogicalOperator.And,
                                                            Conditions =
                                                            {
                                    new ConditionExpression
                                    {
                                        AttributeName = "productid",
                                        Operator = ConditionOperator.Equal,
                                        Values = { id }
                                    }
                                }
                                                        }
                                                    };

                                                    // RetrieveMultiple returns all matching rows; the
                                                    // query sets no order, and only the first returned
                                                    // row is used.
                                                    DataCollection<Entity> productspricelevel = service.RetrieveMultiple(queryproducts).Entities;
                                                    if (productspricelevel.Count > 0)
                                                        if (productspricelevel[0].Attributes.Contains("amount"))
                                                        {
                                                            // The price-list amount is read as Money and reduced
                                                            // to its decimal Value.
                                                            decimal amount = productspricelevel[0].GetAttributeValue<Microsoft.Xrm.Sdk.Money>("amount").Value;
                                                            // Worked example: a unit amount of 12.50 with a
                                                            // rounded reorder quantity of 10.00 gives an order
                                                            // amount of 125.00.
                                                            reorderAmount = new Microsoft.Xrm.Sdk.Money(amount * reorderQuantityRounded);
                                                        }

                                                    // Reads purchase orders across all suppliers and
                                                    // products, newest first by createdon, only to find
                                                    // the latest number.
                                                    QueryExpression queryRecords = new QueryExpression
                                                    {
                                                        EntityName = "new_purchaseorder",
                                                        ColumnSet = new ColumnSet(new string[] { "new_ponumber", "new_potitle" })
                                                    };
                                                    queryRecords.AddOrder("createdon", OrderType.Descending);
                                                    DataCollection<Entity> records = service.RetrieveMultiple(queryRecords).Entities;
                                                    // Stays 0 when no purchase order exists yet, so the
                                                    // first order is "PO-0".
                                                    int poNumber = 0;
                                                    if (records.Count > 0)
                                                    {
                                                        // Numbers are expected as a prefix, a hyphen and an
                                                        // integer: "PO-41" splits into "PO" and "41", giving
                                                        // 42 for the new order; a number without a hyphen or
                                                        // with a non-integer second part throws and is
                                                        // reported through the general catch.
                                                        string[] poNumberParts = records[0].Attributes["new_ponumber"].ToString().Split('-');
                                                        poNumber = Convert.ToInt32(poNumberParts[1]) + 1;
                                                    }

                                                    // The order must be created before its line, because
                                                    // the line's new_parent_poid needs the id returned
                                                    // by Create.
                                                    Entity purchaseOrder = new Entity("new_purchaseorder");
                                                    purchaseOrder["new_status"] = status;
                                                    purchaseOrder["new_potitle"] = "PO-" + poNumber;
                                                    purchaseOrder["new_parent_supplierid"] = new EntityReference("new_supplier", SupplierId);
                                                    purchaseOrder["new_name"] = "PO-" + poNumber;
                                                    // The same "PO-" text goes into the title, name and
                                                    // number fields here and onto the line and email
                                                    // below, and a later run parses the newest one back
                                                    // to find the next number.
                                                    purchaseOrder["new_ponumber"] = "PO-" + poNumber;
                                                    // Both the base and transaction amount fields
                                                    // receive the same Money, whether priced or left at
                                                    // its initial value.
                                                    purchaseOrder["new_amount_base"] = reorderAmount;
                                                    purchaseOrder["new_amount"] = reorderAmount;
                                                    Guid poId = service.Create(purchaseOrder);

                                                    Entity purchaseOrderProduct = new Entity("new_purchase_order_product");
                                                    // Line name and product name are both copied from
                                                    // the re-read product's name column.
                                                    purchaseOrderProduct["new_name"] = product.Attributes["name"];
                                                    purchaseOrderProduct["new_poproductname"] = product.Attributes["name"];
                                                    // The line quantity is the rounded reorder quantity,
                                                    // not the shortfall: with stock 3 and reorder
                                                    // quantity 10, the line asks for 10.
                                                    purchaseOrderProduct["new_poproductquantity"] = reorderQuantityRounded;
                                                    // With no price row, or one without an amount, the
                                                    // line is raised without a price.
                                                    if (productspricelevel.Count > 0 && productspricelevel[0].Attributes.Contains("amount"))
                                                        purchaseOrderProduct["new_poproductprice"] = productspricelevel[0].Attributes["amount"];
                                                    purchaseOrderProduct["inv_productid"] = new EntityReference("product", id);
                                                    purchaseOrderProduct["new_parent_poid"] = new EntityReference("new_purchaseorder", poId);
                                                    purchaseOrderProduct["new_ponumber"] = "PO-" + poNumber;
                                                    purchaseOrderProduct["new_poproducteamount_base"] = reorderAmount;
                                                    purchaseOrderProduct["new_poproducteamount"] = reorderAmount;
                                                    // Received quantity starts at zero, set here as the
                                                    // text "0".
                                                    purchaseOrderProduct["new_poproductreceivedquantity"] = "0";

                                                    // Creates the line, linked to the product by
                                                    // inv_productid and to the new order by
                                                    // new_parent_poid.
                                                    service.Create(purchaseOrderProduct);

                                                    // Reads the plug-in configuration records; only the
                                                    // first returned one is consulted, for the mail
                                                    // switch and the recipient list.
                                                    QueryExpression queryConfig = new QueryExpression
                                                    {
                                                        EntityName = "inv_pluginconfiguration",
                                                        ColumnSet = new ColumnSet(new string[] { "inv_name", "inv_userids", "inv_reasons", "inv_reorderingemailuserids","inv_ismailenabled" })
                                                    };
                                                    DataCollection<Entity> ConfigRecords = service.RetrieveMultiple(queryConfig).Entities;                                                                                                       
                                                    // With no configuration record no email is sent, but
                                                    // the order and line created above stay in place.
                                                    if (ConfigRecords.Count > 0)
                                                    {
                                                        // Mail stays off unless the flag exists and converts
                                                        // to true; Convert.ToBoolean accepts a bool or a
                                                        // string such as "True".
                                                        bool isMailEnabled = false;
                                                        if (ConfigRecords[0].Attributes.Contains("inv_ismailenabled"))
                                                        {
                                                            isMailEnabled = Convert.ToBoolean(ConfigRecords[0].Attributes["inv_ismailenabled"]);
                                                        }
                                                        if (isMailEnabled)
                                                        {
                                                            // The calling user is both the email sender and the
                                                            // user looked up below.
                                                            Guid currentUserId = context.UserId;
                                                            // Distinct query filtered on systemuserid equal to
                                                            // the calling user, so at most one row comes back.
                                                            QueryExpression queryUsers = new QueryExpression
                                                            {
                                                                Distinct = true,
                                                                EntityName = "systemuser",
                                                                ColumnSet = new ColumnSet(new string[] { "fullname" }),
                                                                Criteria =
                                                                { Filters =
                                                {
                                                    new FilterExpression
                                                    {
                                                        FilterOperator = LogicalOperator.And,
                                                        Conditions =
                                                        {
                                new ConditionExpression("systemuserid", ConditionOperator.Equal, context.UserId)
                                                        }
                                                    }
                                                }}
                                                            };
                                                            // Indexing userRecords[0] relies on the calling
                                                            // user's own record being returned by the query
                                                            // above.
                                                            var userRecords = service.RetrieveMultiple(queryUsers).Entities;
                                                            var userFullName = userRecords[0].Attributes["fullname"];

                                                            // The sender is a single activityparty whose partyid
                                                            // points at the calling systemuser.
                                                            Entity[] fromParty = { new Entity("activityparty") };
                                                            fromParty[0]["partyid"] = new EntityReference("systemuser", currentUserId); // current user who executed the plug-in


                                                            // Recipients come from a comma-separated list of
                                                            // systemuser ids in inv_reorderingemailuserids,
                                                            // which must be present whenever mail is enabled.
                                                            string userIds = ConfigRecords[0].Attributes["inv_reorderingemailuserids"].ToString();
                                                            // Example: "id1,id2" yields two entries and so two
                                                            // recipients; a trailing comma yields an empty entry
                                                            // that Guid.Parse rejects.
                                                            string[] guidArray = userIds.Split(',');
                                                            Entity[] toParty = new Entity[guidArray.Length];                                                       
                                                            for (int i = 0; i < guidArray.Length; i++)
                                                            {
                                                                // A malformed id throws FormatException, which the
                                                                // general catch traces and rethrows, so no email is
                                                                // created.
                                                                Guid guid = Guid.Parse(guidArray[i]);
                                                                Entity recipient = new Entity("activityparty");
                                                                recipient["partyid"] = new EntityReference("systemuser", guid);
                                                                toParty[i] = recipient;
                                                            }

                                                            // The email is built as an entity, created, then
                                                            // sent by a separate request; the constructor
                                                            // already sets the logical name to "email".
                                                            Entity emailObj = new Entity("email");
                                                            emailObj.LogicalName = "email";
                                                            emailObj["subject"] = "Inventory Notification";

                                                            string Description = "";
                                                            // The body is HTML: a greeting and the product name,
                                                            // then a table with the PO number, the rounded
                                                            // quantity and the amount.
                                                            Description += "Hi" + ","+"<div><br><div id=\"signature\"></div><div>This is the ReOrder notification.</div></div><div><br></div><div><b> Product Name:</b> "+product.Attributes["name"]+"</div>";
                                                            Description += "<table><tr><td><b>PO Number:</b></td><td>"+ "PO-" + poNumber+"</td></tr>";
                                                            Description += "<tr><td><b>Reorder Quantity:</b></td><td>" + reorderQuantityRounded + "</td></tr>";
                                                            // The amount is rounded again to two places, so
                                                            // 125.005 would show as 125.00 under banker's
                                                            // rounding.
                                                            Description += "<tr><td><b><b>Reorder Amount:</b></b></td><td>" + Math.Round(reorderAmount.Value,2) + "</td></tr>";
                                                            Description += "</table>";

                                                            emailObj["description"] = Description;
                                                            emailObj["to"] = toParty;
                                                            emailObj["from"] = fromParty;
                                                            // Records a one-minute duration on the email
                                                            // activity.
                                                            emailObj["actualdurationminutes"] = 1;

                                                            // Create stores the email as a draft; the
                                                            // SendEmailRequest with IssueSend true then asks the
                                                            // platform to send that email by its id.
                                                            var emailId = service.Create(emailObj);
                                                            var sendEmailRequest = new SendEmailRequest();
                                                            sendEmailRequest.EmailId = emailId;
                                                            sendEmailRequest.IssueSend = true;
                                                            sendEmailRequest.TrackingToken = "";
                                                            service.Execute(sendEmailRequest);
                                                        }

                                                    }

                                                }

                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                {
                    // Service faults are wrapped with their message and kept as the inner
                    // exception, without tracing; this clause must stay before the general one,
                    // since C# rejects a catch made unreachable by an earlier broader catch.
                    throw new InvalidPluginExecutionException(string.Format("An error occurred in plug-in. : {0}", ex.Message), ex);
                }

                catch (Exception ex)
                {
                    // Any other exception is traced in full, stack trace included, before being
                    // wrapped so the platform fails the operation with the message shown.
                    tracingService.Trace("StockManagementForDynamics365Sales Plugin: {0}", ex.ToString());

                    throw new InvalidPluginExecutionException(string.Format("StockManagementForDynamics365Sales : {0}", ex.Message), ex);
                }// end catch

            }
        }
    }
}
