/*
 * Stops a sales order from entering status 100001, 100002 or 4 unless its stock, serial numbers,
 * warehouse links and linked purchase orders allow it. Execute reads the new status from the
 * Target. For the first two statuses it scans purchase orders tied to the order number and reads
 * the warehouse switch from the first configuration record. It then merges the order lines into
 * one row per product and checks each stock-managed product against its stock, serial links or
 * warehouse links. A single errorCode, shared across all products, picks which exception is
 * thrown; only when no code is set does the purchase order rule run. For status 4 only a stricter
 * purchase order rule runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Crm.Sdk.Samples
{
    /// <summary>
    /// Execute refuses the operation by throwing InvalidPluginExecutionException; returning
    /// normally lets the operation go ahead.
    /// </summary>
    public class ValidateInventorySalesOrder : IPlugin
    {
        /// <summary>
        /// Nothing is kept between calls, so every check reads its data fresh from the organization
        /// service.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // The context carries the Target entity and the calling user; that user id is used
            // below to create the service.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            // A message with no Target, or whose Target is not an Entity, passes without any
            // check.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                Entity e = (Entity)context.InputParameters["Target"];
                // Only sales order records are handled; any other entity returns at once.
                if (e.LogicalName != "salesorder")
                    return;

                try
                {
                    IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // The service acts as the user in context.UserId, so every query and retrieve
                    // below sees only what that user may read.
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                    // Without salesorderid in the Target nothing is checked and the operation goes
                    // ahead.
                    if (e.Attributes.Contains("salesorderid"))
                    {
                        // The id is parsed from the attribute's text form, so the value must print
                        // as a Guid; a bad format throws and is rewrapped by the general catch at
                        // the end.
                        Guid orderId = new Guid(e.Attributes["salesorderid"].ToString());
                        // The status comes from the Target, not from the stored order, so the
                        // checks run against the status being set. A Target with no statuscode
                        // fails here and ends in the general catch.
                        int statusCode = ((OptionSetValue)e.Attributes["statuscode"]).Value;

                        // A Retrieve for an order that cannot be found throws a service fault,
                        // which is handled by the fault catch at the end.
                        Entity order = service.Retrieve("salesorder", orderId, new ColumnSet("statuscode", "ordernumber", "customerid", "name", "totalamount", "owninguser"));

                        // Purchase orders are linked to the sales order by this order number as
                        // text, not by the order id.
                        string orderNumber = Convert.ToString(order.Attributes["ordernumber"]);

                        // Any status other than these two and 4 passes with no check at all.
                        if (statusCode == 100001 || statusCode == 100002) // "Fulfilled"or"complete" status
                        {
                            // Both flags start at 1 and are cleared by any purchase order whose
                            // status is not canceled, or not completed. noPO marks that the search
                            // found none. The final rule accepts only three combinations of the
                            // three values.
                            int isPoComplete = 1;
                            int isPoCancel = 1;
                            int noPO = 0;

                            QueryExpression qePurchaseOrder = new QueryExpression
                            {
                                EntityName = "new_purchaseorder",
                                ColumnSet = new ColumnSet("new_status"),
                                Criteria = new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                    {
                                        new ConditionExpression
                                        {
                                            // The match is on ordernumber as text, so a purchase
                                            // order must store the order number, not the order id,
                                            // in new_salesorderid.
                                            AttributeName = "new_salesorderid",
                                            Operator = ConditionOperator.Equal,
                                            Values = { orderNumber }
                                        }
                                    }
                                }
                            };

                            DataCollection<Entity> purchaseOrderCollection = service.RetrieveMultiple(qePurchaseOrder).Entities;
                            // An empty result sets noPO and leaves both flags at 1.
                            if (purchaseOrderCollection.Count > 0) {
                                foreach (Entity currentPO in purchaseOrderCollection) {
                                    String poStatus = "";
                                    // A purchase order with no new_status value clears neither
                                    // flag, so it counts as both canceled and completed.
                                    if (currentPO.Attributes.Contains("new_status")) {
                                        poStatus = Convert.ToString(currentPO.Attributes["new_status"]);
                                        // Statuses are compared as exact text, case included,
                                        // against "Canceled" and "Completed". Example: POs
                                        // "Completed" and "Canceled" clear isPoCancel on the first
                                        // and isPoComplete on the second, leaving both at 0, which
                                        // the final rule refuses.
                                        if (poStatus != null && poStatus != "Canceled") {
                                            isPoCancel = 0;
                                        }
                                        if (poStatus != null && poStatus != "Completed") {
                                            isPoComplete = 0;
                                        }
                                    }
                                }
                            } else {
                                noPO = 1;
                            }

                            // proceed_for_completion gates the purchase order rule at the end. It
                            // becomes true only when there are no lines or no product check set an
                            // error code.
                            bool proceed_for_completion = false;
                            // Warehouse links are checked only when the configuration enables
                            // them. With no configuration record, or one lacking the field, this
                            // stays false.
                            bool isWarehouseEnable = false;

                            //-----------------Getting configuration of warehouse-----------------//
                            QueryExpression qePlugInConfig = new QueryExpression
                            {
                                EntityName = "inv_pluginconfiguration",
                                ColumnSet = new ColumnSet("inv_iswarehouseenabled")
                            };

                            // Only the first returned configuration record is read. The query sets
                            // no order, so with several records the service's return order decides
                            // which one counts.
                            DataCollection<Entity> configEntityCollection = service.RetrieveMultiple(qePlugInConfig).Entities;
                            if (configEntityCollection.Count > 0) {
                                if (configEntityCollection[0].Attributes.Contains("inv_iswarehouseenabled")) {
                                    isWarehouseEnable = Convert.ToBoolean(configEntityCollection[0].Attributes["inv_iswarehouseenabled"]);
                                }
                            }
                            //-----------------End of Config-----------------//

                            QueryExpression query = new QueryExpression
                            {
                                EntityName = "salesorderdetail",
                                ColumnSet = new ColumnSet("productid", "quantity", "producttypecode","parentbundleid","priceperunit","salesorderdetailid"),
                                Criteria = new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                    {
                                        new ConditionExpression
                                        {
                                            AttributeName = "salesorderid",
                                            Operator = ConditionOperator.Equal,
                                            Values = { orderId }
                                        }
                                    }
                                }
                            };
                            // Lines with no productid are excluded, so every row below carries a
                            // productid that can be cast to EntityReference.
                            query.Criteria.Conditions.Add(new ConditionExpression()
                            {
                                AttributeName = "productid",
                                Operator = ConditionOperator.NotNull
                            });


                            // The stock checks read only orderProductArray. When bundles exist it
                            // receives merged rows per product; otherwise it receives every line
                            // unchanged, and the stock loop sums rows of the same product itself.
                            List<Entity> orderProductArray = new List<Entity>();
                            DataCollection<Entity> orderProductCollection = service.RetrieveMultiple(query).Entities;
                            // With no order lines at all, the stock checks are skipped and only
                            // the purchase order rule runs, through the else branch near the end.
                            if (orderProductCollection.Count > 0)
                            {
                                List<Entity> bundleArray = new List<Entity>();

                                // Rows with producttypecode 2 go into bundleArray, and their
                                // quantities later scale the type 3 rows that point at them. Every
                                // line must carry producttypecode, because the cast has no guard.
                                bundleArray = (from t in orderProductCollection
                                                             where (((OptionSetValue)t.Attributes["producttypecode"]).Value == 2)
                                                             select t).ToList<Entity>();


                                // With no type 2 row, the merging below is skipped and all lines
                                // go to orderProductArray as they are.
                                if (bundleArray != null && bundleArray.Count > 0)
                                {
                                    foreach (var orderProduct in orderProductCollection)
                                    {
                                        // Type 2 rows are left out of orderProductArray and are
                                        // never stock-checked. They serve only as the multiplier
                                        // source.
                                        if (((OptionSetValue)orderProduct.Attributes["producttypecode"]).Value == 2)
                                        {
                                        }
                                        else
                                        {
                                            // Type 3 rows with a non-empty parentbundleid take
                                            // this branch. Every other row with a product goes to
                                            // the general merge below.
                                            if (orderProduct.Attributes.Contains("parentbundleid") && orderProduct.Attributes["parentbundleid"] != null && Convert.ToString(orderProduct.Attributes["parentbundleid"]) != "" && ((OptionSetValue)orderProduct.Attributes["producttypecode"]).Value == 3)
                                            {
                                                // Counts type 1 rows for the same product. If there
                                                // is one, this row is left to that row's merge in
                                                // the branch below, which sums every row of the
                                                // product.
                                                int productCount = (from t in orderProductCollection
                                                                    where ((EntityReference)t.Attributes["productid"]).Id.ToString() == ((EntityReference)orderProduct.Attributes["productid"]).Id.ToString() && (((OptionSetValue)t.Attributes["producttypecode"]).Value == 1)
                                                                    select t).Count();


                                                if (productCount == 0)
                                                {
                                                    // A mergedCount above zero means an earlier row
                                                    // already merged this product, so later rows of that
                                                    // product add nothing.
                                                    int mergedCount = (from t in orderProductArray
                                                                  where ((EntityReference)t.Attributes["productid"]).Id.ToString() == ((EntityReference)orderProduct.Attributes["productid"]).Id.ToString()
                                                                  select t).Count<Entity>();
                                                    if (mergedCount == 0)
                                                    {
                                                        List<Entity> sameProductList = new List<Entity>();
                                                        // Collects only the type 3 rows of this product,
                                                        // since the count above found no type 1 row for it.
                                                        sameProductList = (from t in orderProductCollection
                                                                           where (((EntityReference)t.Attributes["productid"]).Id.ToString() == ((EntityReference)orderProduct.Attributes["productid"]).Id.ToString())
                                                                                && (((OptionSetValue)t.Attributes["producttypecode"]).Value == 3)
                                                                           select t).ToList<Entity>();
                                                        if (sameProductList != null && sameProductList.Count > 0)
                                                        {
                                                            // The first row's quantity is saved before the row
                                                            // is zeroed. That same row becomes the accumulator,
                                                            // so pass i = 0 must use the saved value.
                                                            double quantity = Convert.ToDouble(sameProductList[0].Attributes["quantity"]);
                                                            // The accumulator is the retrieved row object
                                                            // itself, so its quantity and priceperunit are
                                                            // overwritten in memory, and it stands for the whole
                                                            // group from here on.
                                                            Entity parentRow = sameProductList[0];
                                                            parentRow.Attributes["quantity"] = 0;

                                                            // Each pass adds row i's quantity, scaled by its
                                                            // bundle's quantity when that bundle row is found.
                                                            // Example: rows of quantity 2 and 1 in bundles of
                                                            // quantity 3 and 4 give 3×2 + 4×1 = 10.
                                                            for (int i = 0; i < sameProductList.Count<Entity>(); i++)
                                                            {
                                                                // A missing price on the accumulator is taken from
                                                                // row i, and a zero price is replaced on each pass,
                                                                // so the first non-zero priceperunit among the rows
                                                                // is kept.
                                                                if (!parentRow.Attributes.Contains("priceperunit"))
                                                                {
                                                                    parentRow.Attributes.Add("priceperunit", new Money(Convert.ToDecimal(((Money)sameProductList[i].Attributes["priceperunit"]).Value)));
                                                                }
                                                                else if (Convert.ToDouble(((Money)parentRow.Attributes["priceperunit"]).Value) == 0)
                                                                {
                                                                    parentRow.Attributes["priceperunit"] = new Money(Convert.ToDecimal(((Money)sameProductList[i].Attributes["priceperunit"]).Value));
                                                                }
                                                                List<Entity> parentBundleCollection = new List<Entity>();
                                                                // The bundle is found by comparing
                                                                // salesorderdetailid with row i's parentbundleid as
                                                                // strings, and the first match in bundleArray is
                                                                // used.
                                                                parentBundleCollection = (from t in bundleArray
                                                                                      where Convert.ToString(t.Attributes["salesorderdetailid"]).Equals(Convert.ToString(sameProductList[i].Attributes["parentbundleid"]))
                                                                                      select t).ToList<Entity>();

                                                                // A bundle row that is found but has no quantity is
                                                                // treated like a missing bundle.
                                                                if (parentBundleCollection != null && parentBundleCollection.Count > 0 && parentBundleCollection[0].Attributes.Contains("quantity"))
                                                                {

                                                                    // For i = 0 the saved quantity stands in for the
                                                                    // row's own value, which is now zero.
                                                                    parentRow.Attributes["quantity"] = Convert.ToDouble(parentRow.Attributes["quantity"]) + (Convert.ToDouble(parentBundleCollection[0].Attributes["quantity"]) * (i > 0 ? Convert.ToDouble(sameProductList[i].Attributes["quantity"]) : quantity));
                                                                }
                                                                else
                                                                {
                                                                    // A row whose bundle row is missing adds its own
                                                                    // quantity unscaled, as in the branch below.
                                                                    parentRow.Attributes["quantity"] = Convert.ToDouble(parentRow.Attributes["quantity"]) + (i > 0 ? Convert.ToDouble(sameProductList[i].Attributes["quantity"]) : quantity);
                                                                }
                                                            }
                                                            // This single merged row stands for all type 3 rows
                                                            // of the product in the stock checks.
                                                            orderProductArray.Add(parentRow);
                                                        }
                                                    }
                                                }
                                            }
                                            else if (orderProduct.Attributes.Contains("productid") && ((EntityReference)orderProduct.Attributes["productid"]).Id != null && ((EntityReference)orderProduct.Attributes["productid"]).Id.ToString() != "")
                                            {
                                                // Skips the product when an earlier row already
                                                // produced its merged row.
                                                int mergedCount = (from t in orderProductArray
                                                              where ((EntityReference)t.Attributes["productid"]).Id.ToString() == ((EntityReference)orderProduct.Attributes["productid"]).Id.ToString()
                                                              select t).Count<Entity>();
                                                if (mergedCount == 0)
                                                {
                                                    List<Entity> sameProductList = new List<Entity>();
                                                    // Unlike the branch above, this collects every row
                                                    // with the same product whatever its type, so a
                                                    // product sold alone and inside bundles ends up in
                                                    // one row. Example: a type 1 row of 5 plus a
                                                    // component of 2 in a bundle of quantity 3 gives 5 +
                                                    // 3×2 = 11.
                                                    sameProductList = (from t in orderProductCollection
                                                                       where ((EntityReference)t.Attributes["productid"]).Id.ToString() == ((EntityReference)orderProduct.Attributes["productid"]).Id.ToString()
                                                                       select t).ToList<Entity>();
                                                    if (sameProductList != null && sameProductList.Count > 0)
                                                    {
                                                        // Saved for pass i = 0, because parentRow is
                                                        // sameProductList[0] and is zeroed next.
                                                        double quantity = Convert.ToDouble(sameProductList[0].Attributes["quantity"]);
                                                        Entity parentRow = sameProductList[0];
                                                        parentRow.Attributes["quantity"] = 0;

                                                        for (int i = 0; i < sameProductList.Count<Entity>(); i++)
                                                        {
                                                            if (!parentRow.Attributes.Contains("priceperunit"))
                                                            {
                                                                parentRow.Attributes.Add("priceperunit", new Money(Convert.ToDecimal(((Money)sameProductList[i].Attributes["priceperunit"]).Value)));
                                                            }
                                                            else if (Convert.ToDouble(((Money)parentRow.Attributes["priceperunit"]).Value) == 0)
                                                            {
                                                                parentRow.Attributes["priceperunit"] = new Money(Convert.ToDecimal(((Money)sameProductList[i].Attributes["priceperunit"]).Value));

                                                            }
                                                            // Only rows that point at a bundle get the bundle
                                                            // multiplier; any other row adds its quantity as it
                                                            // is.
                                                            if (sameProductList[i].Attributes.Contains("parentbundleid") && sameProductList[i].Attributes["parentbundleid"] != null && Convert.ToString(sameProductList[i].Attributes["parentbundleid"]) != "" && ((OptionSetValue)sameProductList[i].Attributes["producttypecode"]).Value == 3)
                                                            {
                                                                List<Entity> parentBundleCollection = new List<Entity>();
                                                                parentBundleCollection = (from t in bundleArray
                                                                                      where Convert.ToString(t.Attributes["salesorderdetailid"]).Equals(Convert.ToString(sameProductList[i].Attributes["parentbundleid"]))
                                                                                      select t).ToList<Entity>();

                                                                if (parentBundleCollection != null && parentBundleCollection.Count > 0 && parentBundleCollection[0].Attributes.Contains("quantity"))
                                                                {

                                                                    // Example: a component of quantity 4 in a bundle of
                                                                    // quantity 2 adds 8.
                                                                    parentRow.Attributes["quantity"] = Convert.ToDouble(parentRow.Attributes["quantity"]) + (Convert.ToDouble(parentBundleCollection[0].Attributes["quantity"]) * (i > 0 ? Convert.ToDouble(sameProductList[i].Attributes["quantity"]) : quantity));
                                                                }
                                                                else
                                                                {
                                                                    // When the parent bundle row cannot be found in
                                                                    // bundleArray, the row's own quantity is added
                                                                    // unscaled.
                                                                    parentRow.Attributes["quantity"] = Convert.ToDouble(parentRow.Attributes["quantity"]) + (i > 0 ? Convert.ToDouble(sameProductList[i].Attributes["quantity"]) : quantity);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                parentRow.Attributes["quantity"] = Convert.ToDouble(parentRow.Attributes["quantity"]) + (i > 0 ? Convert.ToDouble(sameProductList[i].Attributes["quantity"]) : quantity);
                                                            }
                                                        }

                                                        orderProductArray.Add(parentRow);
                                                    }
                                                }

                                            }
                                            else
                                            {
                                                // Rows whose productid test fails are passed on
                                                // unmerged.
                                                orderProductArray.Add(orderProduct);

                                            }

                                        }
                                    }
                                }
                                else
                                {
                                    // With no bundles, every line is passed on, including several
                                    // lines of one product; the stock loop sums them per product.
                                    foreach (Entity orderProduct in orderProductCollection)
                                    {
                                        orderProductArray.Add(orderProduct);
                                    }
                                }

                                // errorCode is shared by every product checked below and is never
                                // reset between them. A later product can replace an earlier code,
                                // but a passing product does not clear it, so the last code set
                                // picks the exception.
                                int errorCode = 0;
                                string errorProductName = "";

                                if (orderProductArray.Count > 0)
                                {

                                    //-----Collecting warehouse product linked under order -----//
                                    DataCollection<Entity> warehouseCollection = null;

                                    // Links are fetched once for the whole order, filtered on
                                    // inv_order equal to the order id, and matched per product
                                    // below.
                                    if (isWarehouseEnable) { //If warehouse are configured
                                        QueryExpression warehouseQuery = new QueryExpression
                                        {
                                            EntityName = "inv_linkorderproductwarehouse",
                                            ColumnSet = new ColumnSet("inv_productid", "inv_quantity", "inv_order"),
                                            Criteria = new FilterExpression
                                            {
                                                FilterOperator = LogicalOperator.And,
                                                Conditions =
                                                {
                                                    new ConditionExpression
                                                    {
                                                        AttributeName = "inv_order",
                                                        Operator = ConditionOperator.Equal,
                                                        Values = { orderId }
                                                    }
                                                }
                                            }
                                        };
                                        warehouseCollection = service.RetrieveMultiple(warehouseQuery).Entities;
                                    }
                                    //-----End-----------------------------------------------//


                                    List<String> orderProductIds = new List<string>();

                                    //Check if Availables Stock is enough for sale
                                    foreach (Entity orderProduct in orderProductArray)
                                    {
                                        // orderProductIds holds the product ids already checked,
                                        // so each product is checked once even when several rows
                                        // carry it.
                                        if (orderProductIds.Contains(((EntityReference)orderProduct.Attributes["productid"]).Id.ToString()))
                                            continue;
                                        else
                                        {
                                            orderProductIds.Add(((EntityReference)orderProduct.Attributes["productid"]).Id.ToString());

                                            List<Entity> orderProductsFromList = new List<Entity>();
                                            // The list always includes the current row, so the sum
                                            // below replaces the quantity read from it. Example:
                                            // rows of 2 and 3 for one product give an
                                            // orderProductQty of 5.
                                            orderProductsFromList = (from t in orderProductArray
                                                                     where ((EntityReference)t.Attributes["productid"]).Id.ToString() == ((EntityReference)orderProduct.Attributes["productid"]).Id.ToString()
                                                                     select t).ToList<Entity>();

                                            Double orderProductQty = Convert.ToDouble(orderProduct.Attributes["quantity"]);

                                            if (orderProductsFromList != null && orderProductsFromList.Count() > 0)
                                            {
                                                orderProductQty = 0;
                                                for (int i = 0; i < orderProductsFromList.Count(); i++)
                                                    orderProductQty += Convert.ToDouble(orderProductsFromList[i].Attributes["quantity"]);
                                            }

                                            var currentProductReference = ((EntityReference)orderProduct.Attributes["productid"]).Id.ToString();
                                            Guid currentProductId = ((EntityReference)orderProduct.Attributes["productid"]).Id;

                                            // sm_managestock decides whether the product is
                                            // checked at all. new_stock is compared with the
                                            // summed quantity, and inv_hasserialnumber chooses
                                            // between the serial check and the warehouse check.
                                            Entity productInfo = service.Retrieve("product", currentProductId,
                                                                                new ColumnSet("productid", "name", "sm_managestock", "new_stock", "sm_totaloutward", "inv_hasserialnumber"));

                                            // Products whose sm_managestock is missing or false
                                            // skip every check.
                                            if (productInfo.Attributes.Contains("sm_managestock") && Convert.ToBoolean(productInfo.Attributes["sm_managestock"]))
                                            {
                                                // A summed quantity below 0.1, including zero and
                                                // negative values, sets code 2.
                                                if (orderProductQty < 0.1)
                                                {
                                                    errorCode = 2;
                                                    errorProductName = Convert.ToString(productInfo.Attributes["name"]);
                                                }
                                                else
                                                {
                                                    // Stock that is missing or below 0.1 sets code 1
                                                    // whatever the quantity; otherwise the stock must
                                                    // cover the quantity.
                                                    if (productInfo.Attributes.Contains("new_stock") && productInfo.Attributes["new_stock"] != null && Convert.ToDouble(productInfo.Attributes["new_stock"]) >= 0.1)
                                                    {
                                                        // Example: stock 5 and quantity 7 give −2, which
                                                        // sets code 1. Stock 7 and quantity 7 give 0, which
                                                        // passes.
                                                        double stockOrderDifference = Convert.ToDouble(productInfo.Attributes["new_stock"]) - orderProductQty;
                                                        if (stockOrderDifference < 0) {
                                                            errorCode = 1;
                                                        }
                                                    }
                                                    else {
                                                        errorCode = 1;
                                                    }
                                                }

                                                // Serial-tracked products are checked against their
                                                // linked serial numbers; all other products are
                                                // checked against warehouse links when those are
                                                // enabled. No product gets both checks.
                                                if (productInfo.Attributes.Contains("inv_hasserialnumber") && Convert.ToBoolean(productInfo.Attributes["inv_hasserialnumber"]))
                                                {
                                                    // The serial check runs only while no code is set,
                                                    // whether by this product or an earlier one.
                                                    if (errorCode == 0) {
                                                        //----------Check whether all linked serial number is selected in Order-----------//
                                                        QueryExpression linkedSerialNumberQuery = new QueryExpression
                                                        {
                                                            Distinct = false,
                                                            EntityName = "inv_linkedserialnumbers",
                                                            ColumnSet = new ColumnSet("inv_serialnumberid", "inv_orderid", "inv_productid", "inv_linkedserialnumber", "inv_name"),
                                                            Criteria = new FilterExpression
                                                            {
                                                                FilterOperator = LogicalOperator.And,
                                                                Conditions =
                                                                {
                                                                    new ConditionExpression
                                                                    {
                                                                        AttributeName = "inv_orderid",
                                                                        Operator = ConditionOperator.Equal,
                                                                        Values = { orderId }
                                                                    }
                                                                }
                                                            }
                                                        };
                                                        // The product filter compares inv_productid with the
                                                        // product id in its text form.
                                                        linkedSerialNumberQuery.Criteria.Conditions.Add(new ConditionExpression()
                                                        {
                                                            AttributeName = "inv_productid",
                                                            Operator = ConditionOperator.Equal,
                                                            Values = { currentProductReference }
                                                        });
                                                        DataCollection<Entity> serialNumberCollection = service.RetrieveMultiple(linkedSerialNumberQuery).Entities;

                                                        // The number of linked serial records must equal the
                                                        // summed quantity exactly. Example: a quantity of 3
                                                        // with 2 links sets code 3, and a fractional
                                                        // quantity such as 2.5 can never match.
                                                        if ((serialNumberCollection.Count() == 0 || !(serialNumberCollection.Count() == orderProductQty)))
                                                        {
                                                            errorCode = 3;
                                                        }
                                                        //------------------------END-------------------------------//
                                                    }
                                                }
                                                else {
                                                    // Unlike the serial check, this runs even when a
                                                    // stock code is already set, and it can replace that
                                                    // code with 5 or 4.
                                                    if (isWarehouseEnable)
                                                    {
                                                        try {
                                                            // If the order has no link records at all, code 5 is
                                                            // set.
                                                            if (warehouseCollection != null && warehouseCollection.Count() > 0)
                                                            {
                                                                bool matchFound = false;
                                                                foreach (Entity warehouseRecord in warehouseCollection)
                                                                {
                                                                    // Ids are compared as lower-case text, so letter
                                                                    // case in the formatted Guid does not matter. Only
                                                                    // the first link record for the product is examined.
                                                                    if (!matchFound && warehouseRecord.Attributes.Contains("inv_productid") && Convert.ToString(((EntityReference)warehouseRecord.Attributes["inv_productid"]).Id).ToLower() == currentProductReference.ToLower()) {
                                                                        // The link quantity must equal the summed order
                                                                        // quantity exactly. A product spread over several
                                                                        // link records is judged by the first one alone.
                                                                        if (Convert.ToDouble(warehouseRecord.Attributes["inv_quantity"]) != orderProductQty) {
                                                                            errorCode = 5;
                                                                        }
                                                                        matchFound = true;
                                                                        break;
                                                                    }
                                                                }
                                                                // A product with no link record of its own sets code
                                                                // 5.
                                                                if (!matchFound) {
                                                                    errorCode = 5;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                errorCode = 5;
                                                            }
                                                        }catch(Exception)
                                                        {
                                                            // A link record that cannot be read fails the
                                                            // product rather than passing it unchecked.
                                                            errorCode = 4;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    errorCode = 0;
                                }
                                // Each code maps to one message below. Because they are thrown
                                // inside the try, the general catch rewraps each one with the
                                // "Inventory Manager Plugin: " prefix. Code 0 moves on to the
                                // purchase order rule.
                                if (errorCode == 0)
                                {
                                    proceed_for_completion = true;
                                }
                                else if (errorCode == 1)
                                {
                                    proceed_for_completion = false;
                                    throw new InvalidPluginExecutionException("There is not sufficient stock to fulfill order.");
                                }
                                else if (errorCode == 2)
                                {
                                    proceed_for_completion = false;
                                    throw new InvalidPluginExecutionException("Please enter appropriate quantity in order.");
                                }
                                else if (errorCode == 3)
                                {

                                    proceed_for_completion = false;
                                    throw new InvalidPluginExecutionException("The serial numbers linked must be same as that of the order quantity.");
                                }
                                else if (errorCode == 4)
                                {
                                    proceed_for_completion = false;
                                    throw new InvalidPluginExecutionException("Error while getting product information.");
                                }
                                else if (errorCode == 5) {
                                    proceed_for_completion = false;
                                    throw new InvalidPluginExecutionException("Please select warehouse for each product.");
                                }
                            }
                            else
                            {
                                // An order with no product rows has no stock to check, and only
                                // the purchase order rule applies.
                                proceed_for_completion = true;
                            }

                            // This is true only when there were no lines or the checks set no
                            // code, because any other code has already thrown.
                            if (proceed_for_completion)
                            {
                                // Accepted: no purchase orders; every status read is "Completed";
                                // or every status read is "Canceled". Purchase orders that all
                                // lack new_status leave noPO at 0 with both flags at 1, which
                                // matches no case and is refused.
                                if (!((noPO == 1 && isPoComplete == 1 && isPoCancel == 1) || (noPO == 0 && isPoComplete == 1 && isPoCancel == 0) || (noPO == 0 && isPoComplete == 0 && isPoCancel == 1)))
                                {
                                    throw new InvalidPluginExecutionException("All the PO related to this order must be either cancelled or completed to fullfill the order.");
                                }
                            }

                        } else if (statusCode == 4)
                        {
                            // "Canceled" status
                            int isPoComplete = 1;
                            int isPoCancel = 1;
                            int noPO = 0;

                            // Cancellation checks only purchase orders, filled by the same scan as
                            // the fulfilment path. Order lines and stock are not consulted.
                            QueryExpression qePurchaseOrder = new QueryExpression
                            {
                                EntityName = "new_purchaseorder",
                                ColumnSet = new ColumnSet("new_status"),
                                Criteria = new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                    {
                                        new ConditionExpression
                                        {
                                            AttributeName = "new_salesorderid",
                                            Operator = ConditionOperator.Equal,
                                            Values = { orderNumber }
                                        }
                                    }
                                }
                            };

                            DataCollection<Entity> purchaseOrderCollection = service.RetrieveMultiple(qePurchaseOrder).Entities;
                            if (purchaseOrderCollection.Count > 0)
                            {


                                foreach (Entity currentPO in purchaseOrderCollection)
                                {
                                    String poStatus = "";
                                    if (currentPO.Attributes.Contains("new_status"))
                                    {
                                        poStatus = Convert.ToString(currentPO.Attributes["new_status"]);
                                        if (poStatus != null && poStatus != "Canceled")
                                        {
                                            isPoCancel = 0;
                                        }
                                        if (poStatus != null && poStatus != "Completed")
                                        {
                                            isPoComplete = 0;
                                        }
                                    }


                                }
                            }
                            else
                            {
                                noPO = 1;
                            }

                            // Only no purchase orders, or all of them canceled, allow the
                            // cancellation. A single "Completed" purchase order clears isPoCancel
                            // and refuses it.
                            if (!((noPO == 1 && isPoComplete == 1 && isPoCancel == 1) || (noPO == 0 && isPoComplete == 0 && isPoCancel == 1)))
                            {
                                throw new InvalidPluginExecutionException("All the PO related to this order must be cancelled.");
                            }
                        }
                    }
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    // A service fault is kept as the inner exception under a fixed message.
                    throw new InvalidPluginExecutionException("An error occurred in plug-in.222", ex);
                }
                catch (Exception ex)
                {
                    // Every other exception is rewrapped with only its message and the prefix, so
                    // its type and stack are not carried along. This includes each
                    // InvalidPluginExecutionException thrown above.
                    throw new InvalidPluginExecutionException(String.Format("Inventory Manager Plugin: {0}", ex.Message));
                }
            }
        }
    }
}
