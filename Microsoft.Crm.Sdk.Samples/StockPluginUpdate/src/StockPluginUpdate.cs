/*
 * Reacts to a salesorder Target by re-reading the stored order and branching on its statuscode. A
 * status of 100001 lowers stock for each stock-managed product on the order. A status of 4 puts
 * that stock back, but only when stock tracking rows already reference the order. Both branches
 * first merge plain lines and scaled bundle children into one list, then walk it per product,
 * writing sm_stocktracking rows, adjusting supplier stock or serial records, and optionally a
 * credit or debit record. Status 4 also stamps the order's cancel date. Two AES helpers turn
 * strings into Base64 ciphertext and back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Crm.Sdk.Samples
{
    /// <summary>
    /// A functional class that just updates the 'new_stock' attribute for the product which was sold.
    /// </summary>
 

    public class StockPluginUpdate : IPlugin
    {

        /// <summary>
        /// Adjusts product stock and records stock movements when a sales order is fulfilled or canceled.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Obtain the tracing service from the service provider.
            ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Obtain the execution context from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // The InputParameters collection contains all the data passed in the message request.
            if (context.InputParameters.Contains("Target") &&
                context.InputParameters["Target"] is Entity)
            {


                // The enclosing test has already confirmed that Target exists and is an Entity, so
                // this cast cannot fail. A Target of any other kind, such as an EntityReference,
                // skips the whole method without raising an error and without touching any record.
                Entity entity = (Entity)context.InputParameters["Target"];

                // Records of any other table return here before the organization service is even
                // created, so the plugin makes no service calls for them at all.
                if (entity.LogicalName != "salesorder")
                    return;

                // Every service call below sits inside this try. Any failure, including a missing
                // attribute read through an indexer or text that is not a Guid, ends in one of the
                // two catch blocks at the end. Either way it leaves the method as an
                // InvalidPluginExecutionException, so the platform reports it as the operation's
                // error.
                try
                {
                    #region "Connections"
                    // Obtain the organization service reference which you will need for
                    // web service calls.
                    IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                    // The service is created for context.UserId, so every retrieve, query, create
                    // and update that follows runs as that user and is bound by that user's
                    // privileges.
                    IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                    #endregion

                    // This becomes 1 only when the stock tracking query below finds rows for this
                    // order. The cancellation branch requires it, so an order with no such rows
                    // never has stock given back, even when its status is 4.
                    int tempIsFulfilled = 0;
                    // This is filled from the order's owninguser. Every tracking row created later
                    // rebuilds a Guid from this text. When the order has no owninguser, the text
                    // stays empty, new Guid throws, and the outer catch reports the error.
                    string userId = "";
                    string userName = "";

                    // Without salesorderid among the Target attributes, nothing further happens.
                    // With it, the id is read twice: as a Guid for queries and lookups, and as
                    // text for the credit and debit record written at the end of each branch.
                    if (entity.Attributes.Contains("salesorderid"))
                    {
                        bool isWarehouseEnabled = false;
                        Guid salesOrderId = new Guid(entity.Attributes["salesorderid"].ToString());
                        string tmpOrderId = entity.Attributes["salesorderid"].ToString();

                        #region Status of our order and get user id and username of plugin
                        // The order is read back from the database instead of relying on Target.
                        // As a result, statuscode, ordernumber, customer, name, total and owner
                        // come from the stored record, whatever attributes the triggering message
                        // happened to carry.
                        Entity tempOrder = service.Retrieve("salesorder", salesOrderId, new ColumnSet("statuscode", "ordernumber", "customerid", "name", "totalamount", "owninguser"));
                        // The cast expects statuscode to be present. Its value alone picks the
                        // work below. 100001 enters the block the region marks for fulfilment, and
                        // 4 enters the cancellation block when tracking rows exist. Any other
                        // value only reaches the final cancel-date check, which also needs 4.
                        int tempStatus = ((OptionSetValue)tempOrder.Attributes["statuscode"]).Value;

                        if (tempOrder.Attributes.Contains("owninguser"))
                        {
                            // The owner's id is kept as text because each tracking row later turns
                            // it back into a Guid. The same id fetches the owner's yomifullname.
                            userId = ((EntityReference)tempOrder.Attributes["owninguser"]).Id.ToString();
                            Guid _userid = new Guid(userId);
                            Entity user_Entity = service.Retrieve("systemuser", _userid, new ColumnSet("yomifullname"));
                            // A user record with no yomifullname leaves the name empty.
                            userName = Convert.ToString(user_Entity.GetAttributeValue<object>("yomifullname"));
                        }
                        #endregion

                        #region Check Records are linked in Stock Tracking Entity

                        // This query looks for any stock tracking row already tied to this order
                        // through inv_orderid. Only the number of rows matters. For example, an
                        // order whose earlier fulfilment wrote at least one tracking row returns
                        // Count 1 or more, which sets tempIsFulfilled to 1 and later opens the
                        // cancellation branch.
                        QueryExpression query = new QueryExpression();
                        query.EntityName = "sm_stocktracking";
                        query.ColumnSet = new ColumnSet("inv_orderid");
                        query.Criteria = new FilterExpression();
                        query.Criteria.Conditions.Add(new ConditionExpression()
                        {
                            AttributeName = "inv_orderid",
                            Operator = ConditionOperator.Equal,
                            Values = { salesOrderId }
                        });
                        EntityCollection stockTrackingRecord = service.RetrieveMultiple(query);

                        if (stockTrackingRecord.Entities.Count > 0)

                        {

                            tempIsFulfilled = 1;


                        }

                        #endregion

                        #region  Plugin Configuration
                        query = new QueryExpression();
                        query.EntityName = "inv_pluginconfiguration";
                        query.ColumnSet = new ColumnSet("inv_iswarehouseenabled");
                        query.Criteria = new FilterExpression()
                        {
                            FilterOperator = LogicalOperator.And,
                            Conditions =
                                    {
                                      new ConditionExpression
                                         {
                                           AttributeName = "inv_iswarehouseenabled",
                                           Operator = ConditionOperator.Equal,
                                           Values = { true }
                                          }
                                      }
                                    };
                        EntityCollection _pluginconfiguration = service.RetrieveMultiple(query);
                        isWarehouseEnabled = _pluginconfiguration.Entities.Count > 0;
                        #endregion

                        #region When Order is Fulfilled
                        // The fulfilment steps run in a fixed order. First the plain lines are
                        // collected. Then bundle children are folded into them. Next each product
                        // gets its stock change and tracking rows. Last comes the optional credit
                        // record. The fold must finish before the stock loop starts, because that
                        // loop reads the merged quantities.
                        if (tempStatus == 100001)
                        {
                            // The first query returns this order's lines with producttypecode 1
                            // and a product set. These rows seed orderLines, the list every later
                            // step walks. Bundle children are merged into this list rather than
                            // processed on their own.
                            var bundlequery = new QueryExpression
                            {
                                EntityName = "salesorderdetail",
                                ColumnSet = new ColumnSet("productid", "quantity", "parentbundleid", "salesorderdetailid"),
                                Criteria = new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                        {
                                          new ConditionExpression
                                          {
                                            AttributeName = "salesorderid",
                                            Operator = ConditionOperator.Equal,
                                            Values = {salesOrderId}
                                           },
                                            new ConditionExpression
                                          {
                                            AttributeName = "productid",
                                            Operator = ConditionOperator.NotNull,
                                           },
                                           new ConditionExpression
                                          {
                                            AttributeName = "producttypecode",
                                            Operator = ConditionOperator.Equal,
                                            Values = {1}
                                           }

                                        }
                                }
                            };

                            EntityCollection orderLines = service.RetrieveMultiple(bundlequery);

                            // The second query returns lines with producttypecode 2. They serve
                            // only as parents: each one's salesorderdetailid is matched against
                            // the parentbundleid of type 3 lines, and its quantity multiplies
                            // theirs. The type 2 rows never join orderLines, so their own products
                            // get no stock change.
                            bundlequery = new QueryExpression
                            {
                                EntityName = "salesorderdetail",
                                ColumnSet = new ColumnSet("productid", "quantity", "parentbundleid", "salesorderdetailid"),

                                Criteria = new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                        {
                                          new ConditionExpression
                                          {
                                            AttributeName = "salesorderid",
                                            Operator = ConditionOperator.Equal,
                                            Values = {salesOrderId}
                                           },
                                            new ConditionExpression
                                          {
                                            AttributeName = "productid",
                                            Operator = ConditionOperator.NotNull,
                                           },
                                           new ConditionExpression
                                          {
                                            AttributeName = "producttypecode",
                                            Operator = ConditionOperator.Equal,
                                            Values = {2}
                                           }

                                        }
                                }
                            };

                            EntityCollection bundles = service.RetrieveMultiple(bundlequery);

                            if (bundles.Entities.Count > 0)
                            {
                                // Each parent's line id is turned into text, because the child
                                // query compares it with parentbundleid. A parent whose quantity
                                // is zero or negative is skipped, and all of its children with it,
                                // so they change no stock.
                                foreach (Entity bundle in bundles.Entities)
                                {
                                    string parentbundleid = Convert.ToString(bundle.Attributes["salesorderdetailid"]);
                                    Double bundleQty = Convert.ToDouble(bundle.Attributes["quantity"]);
                                    if (bundleQty > 0)
                                    {

                                        // This query runs once per qualifying parent. It returns
                                        // the type 3 lines of the same order whose parentbundleid
                                        // equals this parent's line id, with the same four columns
                                        // as the other line queries.
                                        bundlequery = new QueryExpression
                                        {
                                            EntityName = "salesorderdetail",
                                            ColumnSet = new ColumnSet("productid", "quantity", "parentbundleid", "salesorderdetailid"),

                                            Criteria = new FilterExpression
                                            {
                                                FilterOperator = LogicalOperator.And,
                                                Conditions =
                                  {
                                    new ConditionExpression
                                    {
                                      AttributeName = "salesorderid",
                                      Operator = ConditionOperator.Equal,
                                      Values = {salesOrderId}
                                     },
                                    new ConditionExpression
                                    {
                                      AttributeName = "productid",
                                      Operator = ConditionOperator.NotNull,
                                     },
                                     new ConditionExpression
                                    {
                                      AttributeName = "producttypecode",
                                      Operator = ConditionOperator.Equal,
                                      Values = {3}
                                     },
                                    new ConditionExpression
                                    {
                                      AttributeName = "parentbundleid",
                                      Operator = ConditionOperator.Equal,
                                      Values = {parentbundleid}
                                     }
                                  }
                                            }
                                        };

                                        EntityCollection bundleItems = service.RetrieveMultiple(bundlequery);

                                        if (bundleItems.Entities.Count > 0)
                                        {
                                            foreach (Entity bundleItem in bundleItems.Entities)
                                            {
                                                // A child's quantity counts units per parent unit,
                                                // so it is multiplied by the parent's quantity
                                                // before merging. Children whose own quantity is
                                                // zero or negative are dropped and never reach
                                                // orderLines.
                                                Double itemQty = Convert.ToDouble(bundleItem.Attributes["quantity"]);
                                                if (itemQty > 0)
                                                {
                                                    // Merge rule: the first orderLines row with the same
                                                    // product id absorbs itemQty times bundleQty.
                                                    // Otherwise the child row itself joins the list,
                                                    // carrying its scaled quantity. For example, a plain
                                                    // line for product A with quantity 2, plus a parent
                                                    // of quantity 3 holding A at 1 and B at 2, gives A 2
                                                    // + 1 × 3 = 5 and a new entry for B at 6.
                                                    if (orderLines.Entities.Count > 0)
                                                    {
                                                        Boolean found = false;
                                                        foreach (Entity orderLine in orderLines.Entities)
                                                        {
                                                            // Once found is set, the remaining rows are passed
                                                            // over. So when several rows share the product, only
                                                            // the first in list order is increased. Children
                                                            // added earlier are already in the list and can
                                                            // absorb later children of the same product.
                                                            if (!found)
                                                            {
                                                                if (((EntityReference)orderLine.Attributes["productid"]).Id.ToString() == ((EntityReference)bundleItem.Attributes["productid"]).Id.ToString())
                                                                {
                                                                    found = true;
                                                                    Double lineQty = Convert.ToDouble(orderLine.Attributes["quantity"]);
                                                                    // These new quantities exist only in memory. The
                                                                    // rows in orderLines are never sent back through
                                                                    // Update, so the stored order lines keep their
                                                                    // original quantities; only the stock loop below
                                                                    // reads these values.
                                                                    orderLine.Attributes["quantity"] = (lineQty + itemQty * bundleQty);
                                                                }
                                                            }

                                                        }
                                                        // The child is added only after the inner foreach
                                                        // has finished, so orderLines is never changed while
                                                        // it is being enumerated.
                                                        if (!found)
                                                        {
                                                            bundleItem.Attributes["quantity"] = (itemQty * bundleQty);
                                                            orderLines.Entities.Add(bundleItem);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // When there are no plain lines, the first
                                                        // qualifying child is added without any search. From
                                                        // then on the list is no longer empty, so a later
                                                        // child with the same product is merged into that
                                                        // entry rather than added again.
                                                        bundleItem.Attributes["quantity"] = (itemQty * bundleQty);
                                                        orderLines.Entities.Add(bundleItem);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // The stock loop handles each merged line once. It retrieves the
                            // product with just the four columns this block needs. Products
                            // lacking sm_managestock are skipped without reading any quantity.
                            if (orderLines.Entities.Count > 0)
                            {
                                foreach (Entity product_Entity in orderLines.Entities)
                                {

                                    Guid productId = ((EntityReference)product_Entity.Attributes["productid"]).Id;
                                    Entity product = service.Retrieve("product", productId, new ColumnSet("sm_managestock", "new_stock", "sm_totaloutward", "inv_hasserialnumber"));
                                    if (product.Attributes.Contains("sm_managestock"))
                                    {
                                        // The flag is compared as text. Only a boolean true, whose
                                        // ToString gives True, lets the line change stock.
                                        string isStockManaged = product.Attributes["sm_managestock"].ToString();
                                        if (isStockManaged == "True")
                                        {
                                            Object tmpQty = product_Entity.Attributes["quantity"];
                                            // A line whose quantity text contains a minus sign, or
                                            // whose value is zero, changes nothing. For example,
                                            // quantities of -2 and 0 are skipped, while 3 goes on
                                            // to the stock update.
                                            if (!(tmpQty.ToString().Contains("-") || Convert.ToDouble(tmpQty) == 0))
                                            {
                                                Object tmpStock = product.Attributes["new_stock"];
                                                // New stock is the current new_stock minus the line
                                                // quantity, and no lower limit is applied. For
                                                // example, a stock of 10 and a quantity of 3 give 7,
                                                // while a quantity of 12 gives -2.
                                                Double stock = Convert.ToDouble(tmpStock) - Convert.ToDouble(tmpQty);

                                                // sm_totaloutward adds up every fulfilled quantity.
                                                // A product with no value yet starts from 0, so a
                                                // first fulfilment of 3 stores 3, while an existing
                                                // total of 10 becomes 13.
                                                if (product.Attributes.Contains("sm_totaloutward"))
                                                {

                                                    Object tmptotaloutward = product.Attributes["sm_totaloutward"];
                                                    Double totaloutward = Convert.ToDouble(tmptotaloutward) + Convert.ToDouble(tmpQty);
                                                    product["sm_totaloutward"] = totaloutward;

                                                }
                                                else
                                                {
                                                    double tmptotaloutward = 0;
                                                    Double totaloutward = Convert.ToDouble(tmptotaloutward) + Convert.ToDouble(tmpQty);
                                                    product["sm_totaloutward"] = totaloutward;
                                                }
                                                product["new_stock"] = stock;
                                                // The retrieved product is written back in one
                                                // update. It carries the new new_stock and
                                                // sm_totaloutward together with the other columns
                                                // read above.
                                                service.Update(product);

                                                // Tracking rows are written only for products that
                                                // have inv_hasserialnumber. A product without that
                                                // attribute still has its stock changed above, but
                                                // gets no tracking, supplier or serial updates. Any
                                                // text other than True takes the warehouse split
                                                // path, and True takes the serial path.
                                                if (product.Attributes.Contains("inv_hasserialnumber"))
                                                {
                                                    if (product.Attributes["inv_hasserialnumber"].ToString() != "True")
                                                    {
                                                        // This finds the warehouse split records for this
                                                        // product on this order. The product is matched as
                                                        // lower-case Guid text and the order as a Guid. With
                                                        // no records, the line leaves no tracking rows.
                                                        query = new QueryExpression
                                                        {
                                                            EntityName = "inv_linkorderproductwarehouse",
                                                            ColumnSet = new ColumnSet("inv_productid", "inv_quantity", "inv_warehouselinkjson", "inv_order"),
                                                            Criteria = new FilterExpression
                                                            {
                                                                FilterOperator = LogicalOperator.And,
                                                                Conditions =
                                                                {
                                                                  new ConditionExpression
                                                                  {
                                                                    AttributeName = "inv_productid",
                                                                    Operator = ConditionOperator.Equal,
                                                                    Values = {productId.ToString().ToLower()}
                                                                    },
                                                                   new ConditionExpression
                                                                  {
                                                                    AttributeName = "inv_order",
                                                                    Operator = ConditionOperator.Equal,
                                                                    Values = {salesOrderId}
                                                                    }
                                                                }
                                                            }
                                                        };

                                                        EntityCollection warehouseLinkQtyRecord = service.RetrieveMultiple(query);

                                                        if (warehouseLinkQtyRecord.Entities.Count > 0)
                                                        {
                                                            foreach (Entity _warehouseLinkQtyRecord in warehouseLinkQtyRecord.Entities)
                                                            {
                                                                string prodId = ((EntityReference)_warehouseLinkQtyRecord.Attributes["inv_productid"]).Id.ToString();
                                                                string PqtyToLink = _warehouseLinkQtyRecord.Attributes["inv_quantity"].ToString();
                                                                // inv_warehouselinkjson holds a JSON array that is
                                                                // read into LinkWarehouseQty entries. Each entry
                                                                // supplies a selected quantity, a warehouse id and a
                                                                // supplier id. The indexer reads on this record
                                                                // expect all four attributes to be present.
                                                                string WarehouseJson = _warehouseLinkQtyRecord.Attributes["inv_warehouselinkjson"].ToString();
                                                                string orderId = ((EntityReference)_warehouseLinkQtyRecord.Attributes["inv_order"]).Id.ToString();

                                                                List<LinkWarehouseQty> jsonobj = new List<LinkWarehouseQty>();
                                                                // The JSON text is encoded as UTF-8 bytes for the
                                                                // serializer, which reads the whole stream as a
                                                                // list. If the text does not match that shape,
                                                                // ReadObject throws and the outer catch reports the
                                                                // error.
                                                                MemoryStream jsonstream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(WarehouseJson));
                                                                DataContractJsonSerializer ser = new DataContractJsonSerializer(jsonobj.GetType());
                                                                jsonobj = ser.ReadObject(jsonstream) as List<LinkWarehouseQty>;
                                                                jsonstream.Close();

                                                                // Each JSON entry gets its own stock tracking row,
                                                                // so a line split over two warehouses yields two
                                                                // rows. Each row records its entry's SelectedQty,
                                                                // whereas stock above was lowered once by the full
                                                                // line quantity.
                                                                for (int j = 0; j < jsonobj.Count; j++)
                                                                {
                                                                    Entity smStockTracking = new Entity("sm_stocktracking");

                                                                    smStockTracking["inv_productid"] = new EntityReference("product", productId);
                                                                    // orderId comes from the link record. The query
                                                                    // limited those records to this order, so the value
                                                                    // equals salesOrderId.
                                                                    smStockTracking["inv_orderid"] = new EntityReference("salesorder", new Guid(orderId));
                                                                    smStockTracking["sm_quantity"] = Convert.ToDecimal(jsonobj[j].SelectedQty.ToString());
                                                                    smStockTracking["inv_warehouse"] = new EntityReference("inv_warehouse", new Guid(jsonobj[j].WarehouseId.ToString()));
                                                                    smStockTracking["inv_supplier"] = new EntityReference("new_supplier", new Guid(jsonobj[j].SupplierId.ToString()));

                                                                    // The transfer type is looked up by its sm_code once
                                                                    // for every entry. If several types match, the last
                                                                    // one enumerated sets sm_typecode. If none match,
                                                                    // the row is created without a type.
                                                                    string TransferType = "code-order";
                                                                    query = new QueryExpression
                                                                    {
                                                                        EntityName = "sm_transfertype",
                                                                        ColumnSet = new ColumnSet("sm_transfertypeid"),

                                                                        Criteria = new FilterExpression
                                                                        {
                                                                            Conditions =
                                  {
                                    new ConditionExpression
                                    {
                                      AttributeName = "sm_code",
                                      Operator = ConditionOperator.Equal,
                                      Values = {TransferType}
                                    }
                                  }
                                                                        }
                                                                    };
                                                                    EntityCollection TransferTypeRecord = service.RetrieveMultiple(query);
                                                                    if (TransferTypeRecord.Entities.Count > 0)
                                                                    {
                                                                        foreach (Entity _TransferTypeRecord in TransferTypeRecord.Entities)
                                                                        {
                                                                            Guid transferId = new Guid(_TransferTypeRecord.Attributes["sm_transfertypeid"].ToString());
                                                                            smStockTracking["sm_typecode"] = new EntityReference("sm_transfertype", transferId);
                                                                        }
                                                                    }

                                                                    // DateTime.Today holds the current local date with
                                                                    // the time part at midnight.
                                                                    smStockTracking["sm_createdate"] = DateTime.Today;

                                                                    WhoAmIRequest systemUserRequest = new WhoAmIRequest();
                                                                    WhoAmIResponse systemUserResponse = (WhoAmIResponse)service.Execute(systemUserRequest);
                                                                    Guid systemUserId = systemUserResponse.UserId;

                                                                    // The row is credited to the order's owner read at
                                                                    // the start, not to the user the service runs as.
                                                                    // The order number goes into both the description
                                                                    // and sm_fulfilledorderid, and the customer lookup's
                                                                    // display name is stored as plain text.
                                                                    smStockTracking["inv_userid"] = new EntityReference("systemuser", new Guid(userId));
                                                                    smStockTracking["sm_description"] = "Order Fulfill - " + tempOrder.Attributes["ordernumber"];
                                                                    smStockTracking["sm_fulfilledorderid"] = tempOrder.Attributes["ordernumber"].ToString();

                                                                    smStockTracking["inv_ordercustomer"] = ((EntityReference)tempOrder.Attributes["customerid"]).Name.ToString();


                                                                    Guid stockTrackingId = service.Create(smStockTracking);

                                                                    //Manage Supplier's Stock
                                                                    query = new QueryExpression
                                                                    {
                                                                        EntityName = "inv_suppliertracking",
                                                                        ColumnSet = new ColumnSet("inv_productid", "inv_quantity", "inv_warehouseid", "inv_supplierid"),

                                                                        Criteria = new FilterExpression
                                                                        {
                                                                            FilterOperator = LogicalOperator.And,
                                                                            Conditions =
                                  {
                                    new ConditionExpression
                                    {
                                      AttributeName = "inv_productid",
                                      Operator = ConditionOperator.Equal,
                                       Values = {productId}
                                     },
                                     new ConditionExpression
                                    {
                                      AttributeName = "inv_warehouseid",
                                      Operator = ConditionOperator.Equal,
                                       Values = {new Guid(jsonobj[j].WarehouseId.ToString())}
                                     },
                                     new ConditionExpression
                                    {
                                      AttributeName = "inv_supplierid",
                                      Operator = ConditionOperator.Equal,
                                       Values = {new Guid(jsonobj[j].SupplierId.ToString())}

                                    }
                                  }
                                                                        }
                                                                    };

                                                                    // Supplier stock is keyed by product, warehouse and
                                                                    // supplier together. When no record matches,
                                                                    // supplier stock stays as it is. When several match,
                                                                    // only the first one returned is changed.
                                                                    EntityCollection supplierTrackingRecord = service.RetrieveMultiple(query);

                                                                    if (supplierTrackingRecord.Entities.Count > 0)
                                                                    {
                                                                        // The old quantity comes from the query result, but
                                                                        // the update goes through a freshly retrieved copy
                                                                        // that holds only inv_quantity, so no other column
                                                                        // is written. For example, an inv_quantity of 20 and
                                                                        // a SelectedQty of 3 store 17.
                                                                        Guid supplierTrackingId = new Guid(supplierTrackingRecord.Entities[0].Attributes["inv_suppliertrackingid"].ToString());
                                                                        Decimal oldQty = Convert.ToDecimal(supplierTrackingRecord.Entities[0].Attributes["inv_quantity"].ToString());
                                                                        Decimal quantity = oldQty - Convert.ToDecimal(jsonobj[j].SelectedQty.ToString());

                                                                        Entity supptrackingrecord = service.Retrieve("inv_suppliertracking", supplierTrackingId, new ColumnSet("inv_quantity"));
                                                                        supptrackingrecord["inv_quantity"] = quantity;

                                                                        service.Update(supptrackingrecord);
                                                                    }


                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {

                                                        //for serial 

                                                        Entity smStockTracking = new Entity("sm_stocktracking");

                                                        // Serial path: a single tracking row covers the
                                                        // whole line quantity, with no warehouse or supplier
                                                        // set. It is created before the serial query runs,
                                                        // so it exists even when the order has no serial
                                                        // links. The order id comes from the Target's
                                                        // salesorderid, the same value as salesOrderId.
                                                        smStockTracking["inv_productid"] = new EntityReference("product", productId);
                                                        smStockTracking["inv_orderid"] = new EntityReference("salesorder", new Guid(entity.Attributes["salesorderid"].ToString()));
                                                        smStockTracking["sm_quantity"] = Convert.ToDecimal(tmpQty.ToString());

                                                        // The transfer type lookup works as on the warehouse
                                                        // path. The last matching type is used, and when
                                                        // none matches, sm_typecode is left unset.
                                                        string TransferType = "code-order";
                                                        query = new QueryExpression
                                                        {
                                                            EntityName = "sm_transfertype",
                                                            ColumnSet = new ColumnSet("sm_transfertypeid"),

                                                            Criteria = new FilterExpression
                                                            {
                                                                Conditions =
                                  {
                                    new ConditionExpression
                                    {
                                      AttributeName = "sm_code",
                                      Operator = ConditionOperator.Equal,
                                      Values = {TransferType}
                                    }
                                  }
                                                            }
                                                        };
                                                        EntityCollection TransferTypeRecord = service.RetrieveMultiple(query);
                                                        if (TransferTypeRecord.Entities.Count > 0)
                                                        {
                                                            foreach (Entity _TransferTypeRecord in TransferTypeRecord.Entities)
                                                            {
                                                                Guid transferId = new Guid(_TransferTypeRecord.Attributes["sm_transfertypeid"].ToString());
                                                                smStockTracking["sm_typecode"] = new EntityReference("sm_transfertype", transferId);
                                                            }
                                                        }

                                                        smStockTracking["sm_createdate"] = DateTime.Today;

                                                        WhoAmIRequest systemUserRequest = new WhoAmIRequest();
                                                        WhoAmIResponse systemUserResponse = (WhoAmIResponse)service.Execute(systemUserRequest);
                                                        Guid systemUserId = systemUserResponse.UserId;

                                                        // As on the warehouse path, the owner's id text is
                                                        // turned into the user reference, and the order
                                                        // number and customer name are copied onto the row.
                                                        smStockTracking["inv_userid"] = new EntityReference("systemuser", new Guid(userId));
                                                        smStockTracking["sm_description"] = "Order Fulfill - " + tempOrder.Attributes["ordernumber"];
                                                        smStockTracking["sm_fulfilledorderid"] = tempOrder.Attributes["ordernumber"].ToString();
                                                        smStockTracking["inv_ordercustomer"] = ((EntityReference)tempOrder.Attributes["customerid"]).Name.ToString();


                                                        // The new row's id is kept, because each serial
                                                        // record and each serial tracking row below points
                                                        // back to it.
                                                        Guid stockTrackingId = service.Create(smStockTracking);

                                                        //has serial Number
                                                        if (product.Attributes.Contains("inv_hasserialnumber"))
                                                        {
                                                            string hasSerialnumber = product.Attributes["inv_hasserialnumber"].ToString();
                                                            if (hasSerialnumber == "True")
                                                            {

                                                                // A new QueryExpression already has a Criteria
                                                                // filter, so the conditions go into a nested AND
                                                                // filter beneath it. The filter selects this order's
                                                                // links for this product, comparing the product as
                                                                // Guid text.
                                                                query = new QueryExpression();
                                                                query.Distinct = false;
                                                                query.EntityName = "inv_linkedserialnumbers";
                                                                query.ColumnSet = new ColumnSet("inv_linkedserialnumber", "inv_serialnumberid", "inv_warehouse");
                                                                query.Criteria.Filters.Add(new FilterExpression
                                                                {
                                                                    FilterOperator = LogicalOperator.And,
                                                                    Conditions =
                                                                            {
                                                                              new ConditionExpression("inv_orderid", ConditionOperator.Equal,salesOrderId),
                                                                              new ConditionExpression("inv_productid", ConditionOperator.Equal,productId.ToString())
                                                                            }
                                                                });

                                                                EntityCollection linkedserialNoRecords = service.RetrieveMultiple(query);

                                                                // When there are no links, no serial records change
                                                                // and the tracking row keeps no serial list.
                                                                if (linkedserialNoRecords.Entities.Count > 0)
                                                                {

                                                                    // The three lists grow together, one entry per link,
                                                                    // so index j in each list refers to the same serial
                                                                    // number. The WarehouseId list gets an empty entry
                                                                    // whenever a link has no warehouse.
                                                                    AllSerialNumbers serialObj = new AllSerialNumbers();
                                                                    String serialNumbersJson = "";
                                                                    using (MemoryStream ms = new MemoryStream())
                                                                    {
                                                                        serialObj.SNO = new List<string>();
                                                                        serialObj.SNOId = new List<string>();
                                                                        serialObj.WarehouseId = new List<string>();
                                                                        string json = "";
                                                                        foreach (Entity _linkedserialNoRecord in linkedserialNoRecords.Entities)
                                                                        {
                                                                            serialObj.SNO.Add(_linkedserialNoRecord.Attributes["inv_linkedserialnumber"].ToString());
                                                                            serialObj.SNOId.Add(((EntityReference)_linkedserialNoRecord.Attributes["inv_serialnumberid"]).Id.ToString());
                                                                            // A link without a warehouse adds an empty id, so
                                                                            // WarehouseId stays aligned with SNO by index.
                                                                            if (_linkedserialNoRecord.Attributes.Contains("inv_warehouse"))
                                                                            {
                                                                                serialObj.WarehouseId.Add(((EntityReference)_linkedserialNoRecord.Attributes["inv_warehouse"]).Id.ToString());
                                                                            }
                                                                            else
                                                                            {
                                                                                serialObj.WarehouseId.Add("");
                                                                            }

                                                                            // Each linked serial is marked as fulfilled and out
                                                                            // of stock, and is pointed at the new tracking row.
                                                                            // The retrieve first fetches the record by id, so a
                                                                            // link to a deleted serial throws and stops the
                                                                            // plugin.
                                                                            Guid serialnumId = ((EntityReference)_linkedserialNoRecord.Attributes["inv_serialnumberid"]).Id;
                                                                            Entity serialNumbers = service.Retrieve("inv_serialnumbers", serialnumId, new ColumnSet("inv_isorderfulfilled", "inv_instock"));
                                                                            serialNumbers["inv_isorderfulfilled"] = true;
                                                                            serialNumbers["inv_instock"] = false;
                                                                            serialNumbers["inv_stocktrackingid"] = new EntityReference("sm_stocktracking", stockTrackingId);
                                                                            service.Update(serialNumbers);
                                                                        }
                                                                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AllSerialNumbers));
                                                                        serializer.WriteObject(ms, serialObj);
                                                                        // The serializer writes UTF-8, so the bytes are
                                                                        // decoded as UTF-8.
                                                                        json = System.Text.Encoding.UTF8.GetString(ms.ToArray());
                                                                        // Replace removes each occurrence of the text
                                                                        // {"SNO": and Remove then cuts the last character,
                                                                        // which is the closing brace the serializer wrote.
                                                                        // The string cannot be empty here, because at least
                                                                        // one link was serialized.
                                                                        serialNumbersJson = json.Replace("{\"SNO\":", "");
                                                                        serialNumbersJson = serialNumbersJson.Remove(serialNumbersJson.Length - 1);


                                                                    }
                                                                    // The tracking row is read again with only
                                                                    // inv_serialnumberslist, so the update writes just
                                                                    // that one column.
                                                                    Entity stockTrackingRef = service.Retrieve("sm_stocktracking", stockTrackingId, new ColumnSet("inv_serialnumberslist"));

                                                                    stockTrackingRef["inv_serialnumberslist"] = serialNumbersJson;
                                                                    service.Update(stockTrackingRef);


                                                                    // By this point the guard always holds, since SNO
                                                                    // received one entry per link. Each serial gets an
                                                                    // inv_serialnumbertracking row linking it to the
                                                                    // tracking row, and inv_isinward is true on this
                                                                    // path.
                                                                    if (serialObj != null && serialObj.SNO != null && serialObj.SNO.Count > 0)
                                                                    {
                                                                        for (int j = 0; j < serialObj.SNO.Count; j++)
                                                                        {

                                                                            Entity ent = new Entity("inv_serialnumbertracking");
                                                                            ent["inv_stocktrackingid"] = new EntityReference("sm_stocktracking", stockTrackingId);
                                                                            // SNOId holds Guid text taken from the lookups, so
                                                                            // new Guid parses it back into the same id.
                                                                            ent["inv_serialnumberid"] = new EntityReference("inv_serialnumbers", new Guid(serialObj.SNOId[j]));
                                                                            ent["inv_serialnumber"] = serialObj.SNO[j];
                                                                            try
                                                                            {
                                                                                // An empty id leaves the tracking row without a
                                                                                // warehouse.
                                                                                if (serialObj.WarehouseId[j] != null && serialObj.WarehouseId[j] != "")
                                                                                {
                                                                                    ent["inv_warehouse"] = new EntityReference("inv_warehouse", new Guid(serialObj.WarehouseId[j]));

                                                                                }
                                                                            }
                                                                            catch (Exception ex)
                                                                            {
                                                                                // A WarehouseId that is not Guid text makes new Guid
                                                                                // throw. It is traced and rethrown, which skips the
                                                                                // remaining serials of this line and all work after
                                                                                // it. The outer catch then traces and wraps it
                                                                                // again.
                                                                                trace.Trace("StockManagementForDynamics365Sales Plugin: {0}", ex.ToString());
                                                                                throw new InvalidPluginExecutionException(string.Format("StockManagementForDynamics365Sales : {0}", ex.Message), ex);

                                                                            }

                                                                            ent["inv_isinward"] = true;



                                                                            service.Create(ent);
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

                            }
                            // The credit step runs once per fulfilment whenever at least one
                            // merged line exists, whether or not any product was stock managed.
                            if (orderLines.Entities.Count > 0)
                            {
                                //Credit Debit
                                var query_pluginconfiguration = new QueryExpression("inv_pluginconfiguration")
                                {
                                    Distinct = false,
                                    ColumnSet = new ColumnSet("inv_name", "inv_iscreditdebitenabled")
                                };


                                // All configuration rows are read without a filter. Credit and
                                // debit recording is switched on when any one row has
                                // inv_iscreditdebitenabled set to true; rows without that
                                // attribute do not count.
                                var pluginconfiguration_Entity = service.RetrieveMultiple(query_pluginconfiguration).Entities;



                                bool isCreditDebitEnabled = false;
                                if (pluginconfiguration_Entity.Count > 0)
                                {
                                    foreach (var item in pluginconfiguration_Entity)
                                    {
                                        if (item.Attributes.Contains("inv_iscreditdebitenabled"))
                                        {
                                            if (Convert.ToBoolean(item.Attributes["inv_iscreditdebitenabled"]))
                                            {
                                                isCreditDebitEnabled = true;
                                            }
                                        }
                                    }
                                }

                                if (isCreditDebitEnabled)
                                {
                                    // The record copies the order's name, number, total and
                                    // customer. totalamount and customerid are optional here, but
                                    // name and ordernumber are read through the indexer and must
                                    // be present.
                                    Entity creDebt = new Entity("inv_creditdebittransaction");

                                    creDebt["inv_name"] = "CreditDebit-" + tempOrder.Attributes["name"];
                                    creDebt["inv_description"] = "Order Fulfilled - " + tempOrder.Attributes["ordernumber"];

                                    // Fulfilment writes Credit, while the cancellation branch
                                    // writes Debit for the same order total.
                                    creDebt["inv_creditordebit"] = "Credit";
                                    if (tempOrder.Attributes.Contains("totalamount"))
                                    {
                                        creDebt["inv_amount"] = new Money(((Money)tempOrder.Attributes["totalamount"]).Value);
                                    }
                                    creDebt["inv_relatedmodulecode"] = "salesorder";
                                    // tmpOrderId is the Target's salesorderid as text, so the
                                    // record points back to the order both by id and by display
                                    // number.
                                    creDebt["inv_relatedmodulerecordid"] = tmpOrderId;
                                    if (tempOrder.Attributes.Contains("customerid"))
                                    {
                                        creDebt["inv_customername"] = ((EntityReference)tempOrder.Attributes["customerid"]).Name.ToString();
                                    }
                                    creDebt["inv_relatedmodulename"] = "Order";
                                    creDebt["inv_relatedmoduledisplayid"] = tempOrder.Attributes["ordernumber"].ToString();
                                    service.Create(creDebt);
                                }
                            }
                        }
                        #endregion











                        #region When Order is Cancel

                        else if (tempIsFulfilled == 1 && tempStatus == 4)
                        {

                            // The cancellation branch runs only when statuscode is 4 and tracking
                            // rows for the order exist. It repeats the fulfilment steps with
                            // opposite effects: lines are collected and folded the same way,
                            // quantities go back into stock and supplier stock, serials are marked
                            // as in stock again, and a Debit record is written.
                            var bundlequery = new QueryExpression
                            {
                                EntityName = "salesorderdetail",
                                ColumnSet = new ColumnSet("productid", "quantity", "parentbundleid", "salesorderdetailid"),
                                Criteria = new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                        {
                                          new ConditionExpression
                                          {
                                            AttributeName = "salesorderid",
                                            Operator = ConditionOperator.Equal,
                                            Values = {salesOrderId}
                                           },
                                            new ConditionExpression
                                          {
                                            AttributeName = "productid",
                                            Operator = ConditionOperator.NotNull,
                                           },
                                           new ConditionExpression
                                          {
                                            AttributeName = "producttypecode",
                                            Operator = ConditionOperator.Equal,
                                            Values = {1}
                                           }

                                        }
                                }
                            };

                            // The fold is the same as on fulfilment. Plain lines seed orderLines,
                            // and each type 3 child of a type 2 parent is scaled and merged. For
                            // example, a parent of quantity 2 with a child of quantity 4 adds 8 to
                            // the matching line.
                            EntityCollection orderLines = service.RetrieveMultiple(bundlequery);

                            bundlequery = new QueryExpression
                            {
                                EntityName = "salesorderdetail",
                                ColumnSet = new ColumnSet("productid", "quantity", "parentbundleid", "salesorderdetailid"),

                                Criteria = new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                        {
                                          new ConditionExpression
                                          {
                                            AttributeName = "salesorderid",
                                            Operator = ConditionOperator.Equal,
                                            Values = {salesOrderId}
                                           },
                                            new ConditionExpression
                                          {
                                            AttributeName = "productid",
                                            Operator = ConditionOperator.NotNull,
                                           },
                                           new ConditionExpression
                                          {
                                            AttributeName = "producttypecode",
                                            Operator = ConditionOperator.Equal,
                                            Values = {2}
                                           }

                                        }
                                }
                            };

                            EntityCollection bundles = service.RetrieveMultiple(bundlequery);
                            if (bundles.Entities.Count > 0)
                            {
                                foreach (Entity bundle in bundles.Entities)
                                {
                                    // Each parent's line id text is matched against the children's
                                    // parentbundleid, and parents with zero or negative quantity
                                    // are skipped.
                                    string parentbundleid = Convert.ToString(bundle.Attributes["salesorderdetailid"]);
                                    Double bundleQty = Convert.ToDouble(bundle.Attributes["quantity"]);
                                    if (bundleQty > 0)
                                    {

                                        bundlequery = new QueryExpression
                                        {
                                            EntityName = "salesorderdetail",
                                            ColumnSet = new ColumnSet("productid", "quantity", "parentbundleid", "salesorderdetailid"),

                                            Criteria = new FilterExpression
                                            {
                                                FilterOperator = LogicalOperator.And,
                                                Conditions =
                                  {
                                    new ConditionExpression
                                    {
                                      AttributeName = "salesorderid",
                                      Operator = ConditionOperator.Equal,
                                      Values = {salesOrderId}
                                     },
                                    new ConditionExpression
                                    {
                                      AttributeName = "productid",
                                      Operator = ConditionOperator.NotNull,
                                     },
                                     new ConditionExpression
                                    {
                                      AttributeName = "producttypecode",
                                      Operator = ConditionOperator.Equal,
                                      Values = {3}
                                     },
                                    new ConditionExpression
                                    {
                                      AttributeName = "parentbundleid",
                                      Operator = ConditionOperator.Equal,
                                      Values = {parentbundleid}
                                     }
                                  }
                                            }
                                        };

                                        EntityCollection bundleItems = service.RetrieveMultiple(bundlequery);

                                        if (bundleItems.Entities.Count > 0)
                                        {
                                            foreach (Entity bundleItem in bundleItems.Entities)
                                            {
                                                Double itemQty = Convert.ToDouble(bundleItem.Attributes["quantity"]);
                                                if (itemQty > 0)
                                                {
                                                    if (orderLines.Entities.Count > 0)
                                                    {
                                                        Boolean found = false;
                                                        foreach (Entity orderLine in orderLines.Entities)
                                                        {
                                                            if (!found)
                                                            {
                                                                // Only the first row with the same product absorbs
                                                                // the scaled quantity. Without such a row, the child
                                                                // joins the list, as on fulfilment.
                                                                if (((EntityReference)orderLine.Attributes["productid"]).Id.ToString() == ((EntityReference)bundleItem.Attributes["productid"]).Id.ToString())
                                                                {
                                                                    found = true;
                                                                    Double lineQty = Convert.ToDouble(orderLine.Attributes["quantity"]);
                                                                    orderLine.Attributes["quantity"] = (lineQty + itemQty * bundleQty);
                                                                }
                                                            }

                                                        }
                                                        if (!found)
                                                        {
                                                            bundleItem.Attributes["quantity"] = (itemQty * bundleQty);
                                                            orderLines.Entities.Add(bundleItem);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        bundleItem.Attributes["quantity"] = (itemQty * bundleQty);
                                                        orderLines.Entities.Add(bundleItem);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // The reversal loop puts back each merged line's quantity for each
                            // stock-managed product, reading sm_totalinward instead of
                            // sm_totaloutward.
                            if (orderLines.Entities.Count > 0)
                            {
                                foreach (Entity product_Entity in orderLines.Entities)
                                {
                                    Guid productId = ((EntityReference)product_Entity.Attributes["productid"]).Id;
                                    // A product without sm_managestock is passed over, as on
                                    // fulfilment.
                                    Entity product = service.Retrieve("product", productId, new ColumnSet("sm_managestock", "new_stock", "sm_totalinward", "inv_hasserialnumber"));

                                    // GetAttributeValue returns null for a column that is absent,
                                    // and Convert.ToString turns null into empty text, so the
                                    // comparison fails instead of throwing.
                                    string isStockManaged = Convert.ToString(product.GetAttributeValue<object>("sm_managestock"));
                                    if (isStockManaged == "True")
                                    {
                                        Object tmpQty = product_Entity.Attributes["quantity"];
                                        // As on fulfilment, quantities containing a minus sign or
                                        // equal to zero leave the product unchanged.
                                        if (!(tmpQty.ToString().Contains("-") || Convert.ToDouble(tmpQty) == 0))
                                        {
                                            Object tmpStock = product.Attributes["new_stock"];
                                            // Stock is restored by adding the line quantity. For
                                            // example, a stock of 7 and a quantity of 3 give 10.
                                            Double stock = Convert.ToDouble(tmpStock) + Convert.ToDouble(tmpQty);

                                            // sm_totalinward grows only when it already has a
                                            // value. A product without one keeps it unset, whereas
                                            // sm_totaloutward on fulfilment starts from 0.
                                            if (product.Attributes.Contains("sm_totalinward"))
                                            {
                                                Object tmptotalinward = product.Attributes["sm_totalinward"];
                                                Double totalinward = Convert.ToDouble(tmptotalinward) + Convert.ToDouble(tmpQty);
                                                product["sm_totalinward"] = totalinward;
                                            }
                                            product["new_stock"] = stock;
                                            service.Update(product);
                                            // The same flag splits the work. Text other than True
                                            // takes the warehouse path, True takes the serial
                                            // path, and a missing flag writes no tracking rows.
                                            if (product.Attributes.Contains("inv_hasserialnumber"))
                                            {
                                                if (product.Attributes["inv_hasserialnumber"].ToString() != "True")
                                                {



                                                    // The same warehouse split records are read that
                                                    // fulfilment used, so each entry's quantity is given
                                                    // back to the warehouse and supplier it was taken
                                                    // from.
                                                    query = new QueryExpression
                                                    {
                                                        EntityName = "inv_linkorderproductwarehouse",
                                                        ColumnSet = new ColumnSet("inv_productid", "inv_quantity", "inv_warehouselinkjson", "inv_order"),
                                                        Criteria = new FilterExpression
                                                        {
                                                            FilterOperator = LogicalOperator.And,
                                                            Conditions =
                                                                {
                                                                  new ConditionExpression
                                                                  {
                                                                    AttributeName = "inv_productid",
                                                                    Operator = ConditionOperator.Equal,
                                                                    Values = {productId.ToString().ToLower()}
                                                                    },
                                                                   new ConditionExpression
                                                                  {
                                                                    AttributeName = "inv_order",
                                                                    Operator = ConditionOperator.Equal,
                                                                    Values = {salesOrderId}
                                                                    }
                                                                }
                                                        }
                                                    };

                                                    EntityCollection warehouseLinkQtyRecord = service.RetrieveMultiple(query);

                                                    if (warehouseLinkQtyRecord.Entities.Count > 0)
                                                    {
                                                        foreach (Entity _warehouseLinkQtyRecord in warehouseLinkQtyRecord.Entities)
                                                        {
                                                            string prodId = ((EntityReference)_warehouseLinkQtyRecord.Attributes["inv_productid"]).Id.ToString();
                                                            string PqtyToLink = _warehouseLinkQtyRecord.Attributes["inv_quantity"].ToString();
                                                            string WarehouseJson = _warehouseLinkQtyRecord.Attributes["inv_warehouselinkjson"].ToString();
                                                            string orderId = ((EntityReference)_warehouseLinkQtyRecord.Attributes["inv_order"]).Id.ToString();

                                                            // The JSON array is parsed exactly as on fulfilment,
                                                            // and a malformed value throws to the outer catch.
                                                            List<LinkWarehouseQty> jsonobj = new List<LinkWarehouseQty>();
                                                            MemoryStream jsonstream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(WarehouseJson));
                                                            DataContractJsonSerializer ser = new DataContractJsonSerializer(jsonobj.GetType());
                                                            jsonobj = ser.ReadObject(jsonstream) as List<LinkWarehouseQty>;
                                                            jsonstream.Close();

                                                            // Each entry gets a tracking row with the
                                                            // code-ordercancle transfer type and an Order Cancel
                                                            // description. sm_fulfilledorderid still holds the
                                                            // order number.
                                                            for (int j = 0; j < jsonobj.Count; j++)
                                                            {
                                                                Entity smStockTracking = new Entity("sm_stocktracking");

                                                                smStockTracking["inv_productid"] = new EntityReference("product", productId);
                                                                smStockTracking["inv_orderid"] = new EntityReference("salesorder", new Guid(orderId));
                                                                smStockTracking["sm_quantity"] = Convert.ToDecimal(jsonobj[j].SelectedQty.ToString());
                                                                smStockTracking["inv_warehouse"] = new EntityReference("inv_warehouse", new Guid(jsonobj[j].WarehouseId.ToString()));
                                                                smStockTracking["inv_supplier"] = new EntityReference("new_supplier", new Guid(jsonobj[j].SupplierId.ToString()));

                                                                string TransferType = "code-ordercancle";
                                                                query = new QueryExpression
                                                                {
                                                                    EntityName = "sm_transfertype",
                                                                    ColumnSet = new ColumnSet("sm_transfertypeid"),

                                                                    Criteria = new FilterExpression
                                                                    {
                                                                        Conditions =
                                  {
                                    new ConditionExpression
                                    {
                                      AttributeName = "sm_code",
                                      Operator = ConditionOperator.Equal,
                                      Values = {TransferType}
                                    }
                                  }
                                                                    }
                                                                };
                                                                EntityCollection TransferTypeRecord = service.RetrieveMultiple(query);
                                                                // When no type matches, the loop body never runs and
                                                                // the row has no sm_typecode. When several match,
                                                                // the last one wins.
                                                                foreach (Entity _TransferTypeRecord in TransferTypeRecord.Entities)
                                                                {
                                                                    Guid transferId = new Guid(_TransferTypeRecord.Attributes["sm_transfertypeid"].ToString());
                                                                    smStockTracking["sm_typecode"] = new EntityReference("sm_transfertype", transferId);
                                                                }

                                                                smStockTracking["sm_createdate"] = DateTime.Today;

                                                                WhoAmIRequest systemUserRequest = new WhoAmIRequest();
                                                                WhoAmIResponse systemUserResponse = (WhoAmIResponse)service.Execute(systemUserRequest);
                                                                Guid systemUserId = systemUserResponse.UserId;

                                                                smStockTracking["inv_userid"] = new EntityReference("systemuser", new Guid(userId));
                                                                smStockTracking["sm_description"] = "Order Cancel - " + tempOrder.Attributes["ordernumber"];
                                                                smStockTracking["sm_fulfilledorderid"] = tempOrder.Attributes["ordernumber"].ToString();

                                                                smStockTracking["inv_ordercustomer"] = ((EntityReference)tempOrder.Attributes["customerid"]).Name.ToString();


                                                                Guid stockTrackingId = service.Create(smStockTracking);

                                                                //Manage Supplier's Stock
                                                                query = new QueryExpression
                                                                {
                                                                    EntityName = "inv_suppliertracking",
                                                                    ColumnSet = new ColumnSet("inv_productid", "inv_quantity", "inv_warehouseid", "inv_supplierid"),

                                                                    Criteria = new FilterExpression
                                                                    {
                                                                        FilterOperator = LogicalOperator.And,
                                                                        Conditions =
                                  {
                                    new ConditionExpression
                                    {
                                      AttributeName = "inv_productid",
                                      Operator = ConditionOperator.Equal,
                                       Values = {productId}
                                     },
                                     new ConditionExpression
                                    {
                                      AttributeName = "inv_warehouseid",
                                      Operator = ConditionOperator.Equal,
                                       Values = {new Guid(jsonobj[j].WarehouseId.ToString())}
                                     },
                                     new ConditionExpression
                                    {
                                      AttributeName = "inv_supplierid",
                                      Operator = ConditionOperator.Equal,
                                       Values = {new Guid(jsonobj[j].SupplierId.ToString())}

                                    }
                                  }
                                                                    }
                                                                };

                                                                // The supplier key is the same as on fulfilment:
                                                                // product, warehouse and supplier, with only the
                                                                // first match changed. For example, an inv_quantity
                                                                // of 17 and a SelectedQty of 3 store 20.
                                                                EntityCollection supplierTrackingRecord = service.RetrieveMultiple(query);

                                                                if (supplierTrackingRecord.Entities.Count > 0)
                                                                {
                                                                    Guid supplierTrackingId = new Guid(supplierTrackingRecord.Entities[0].Attributes["inv_suppliertrackingid"].ToString());
                                                                    Decimal oldQty = Convert.ToDecimal(supplierTrackingRecord.Entities[0].Attributes["inv_quantity"].ToString());
                                                                    // Cancellation gives the selected quantity back to
                                                                    // supplier stock, which fulfilment took it from.
                                                                    Decimal quantity = oldQty + Convert.ToDecimal(jsonobj[j].SelectedQty.ToString());

                                                                    Entity supptrackingrecord = service.Retrieve("inv_suppliertracking", supplierTrackingId, new ColumnSet("inv_quantity"));
                                                                    supptrackingrecord["inv_quantity"] = quantity;

                                                                    service.Update(supptrackingrecord);
                                                                }


                                                            }
                                                        }
                                                    }



                                                }
                                                else
                                                {

                                                    //for serial 

                                                    Entity smStockTracking = new Entity("sm_stocktracking");

                                                    // The cancel row for a serialized line carries the
                                                    // full line quantity and no warehouse. Serial
                                                    // records and serial tracking rows below point back
                                                    // to it.
                                                    smStockTracking["inv_productid"] = new EntityReference("product", productId);
                                                    smStockTracking["inv_orderid"] = new EntityReference("salesorder", new Guid(entity.Attributes["salesorderid"].ToString()));
                                                    smStockTracking["sm_quantity"] = Convert.ToDecimal(tmpQty.ToString());

                                                    string TransferType = "code-ordercancle";
                                                    query = new QueryExpression
                                                    {
                                                        EntityName = "sm_transfertype",
                                                        ColumnSet = new ColumnSet("sm_transfertypeid"),

                                                        Criteria = new FilterExpression
                                                        {
                                                            Conditions =
                                  {
                                    new ConditionExpression
                                    {
                                      AttributeName = "sm_code",
                                      Operator = ConditionOperator.Equal,
                                      Values = {TransferType}
                                    }
                                  }
                                                        }
                                                    };
                                                    EntityCollection TransferTypeRecord = service.RetrieveMultiple(query);

                                                    foreach (Entity _TransferTypeRecord in TransferTypeRecord.Entities)
                                                    {
                                                        Guid transferId = new Guid(_TransferTypeRecord.Attributes["sm_transfertypeid"].ToString());
                                                        smStockTracking["sm_typecode"] = new EntityReference("sm_transfertype", transferId);
                                                    }

                                                    smStockTracking["sm_createdate"] = DateTime.Today;

                                                    WhoAmIRequest systemUserRequest = new WhoAmIRequest();
                                                    WhoAmIResponse systemUserResponse = (WhoAmIResponse)service.Execute(systemUserRequest);
                                                    Guid systemUserId = systemUserResponse.UserId;

                                                    smStockTracking["inv_userid"] = new EntityReference("systemuser", new Guid(userId));
                                                    smStockTracking["sm_description"] = "Order Cancel - " + tempOrder.Attributes["ordernumber"];
                                                    smStockTracking["sm_fulfilledorderid"] = tempOrder.Attributes["ordernumber"].ToString();
                                                    smStockTracking["inv_ordercustomer"] = ((EntityReference)tempOrder.Attributes["customerid"]).Name.ToString();


                                                    Guid stockTrackingId = service.Create(smStockTracking);

                                                    //has serial Number



                                                    if (product.Attributes.Contains("inv_hasserialnumber"))
                                                    {
                                                        string hasSerialnumber = product.Attributes["inv_hasserialnumber"].ToString();
                                                        if (hasSerialnumber == "True")
                                                        {
                                                            // This selects this order's serial links for this
                                                            // product, through a nested AND filter under the
                                                            // query's default criteria.
                                                            query = new QueryExpression();
                                                            query.Distinct = false;
                                                            query.EntityName = "inv_linkedserialnumbers";
                                                            query.ColumnSet = new ColumnSet("inv_linkedserialnumber", "inv_serialnumberid", "inv_warehouse");
                                                            query.Criteria.Filters.Add(new FilterExpression
                                                            {
                                                                FilterOperator = LogicalOperator.And,
                                                                Conditions =
                                                                        {
                                                                          new ConditionExpression("inv_orderid", ConditionOperator.Equal,salesOrderId),
                                                                          new ConditionExpression("inv_productid", ConditionOperator.Equal,productId.ToString())
                                                                        }
                                                            });

                                                            EntityCollection linkedserialNoRecords = service.RetrieveMultiple(query);

                                                            if (linkedserialNoRecords.Entities.Count > 0)
                                                            {

                                                                // As on fulfilment, the three lists stay aligned by
                                                                // index, with an empty WarehouseId entry for links
                                                                // that have no warehouse.
                                                                AllSerialNumbers serialObj = new AllSerialNumbers();
                                                                String serialNumbersJson = "";
                                                                using (MemoryStream ms = new MemoryStream())
                                                                {
                                                                    serialObj.SNO = new List<string>();
                                                                    serialObj.SNOId = new List<string>();
                                                                    serialObj.WarehouseId = new List<string>();
                                                                    string json = "";
                                                                    foreach (Entity _linkedserialNoRecord in linkedserialNoRecords.Entities)
                                                                    {
                                                                        serialObj.SNO.Add(_linkedserialNoRecord.Attributes["inv_linkedserialnumber"].ToString());
                                                                        serialObj.SNOId.Add(((EntityReference)_linkedserialNoRecord.Attributes["inv_serialnumberid"]).Id.ToString());
                                                                        if (_linkedserialNoRecord.Attributes.Contains("inv_warehouse"))
                                                                        {
                                                                            serialObj.WarehouseId.Add(((EntityReference)_linkedserialNoRecord.Attributes["inv_warehouse"]).Id.ToString());
                                                                        }
                                                                        else
                                                                        {
                                                                            serialObj.WarehouseId.Add("");
                                                                        }

                                                                        // Each serial goes back into stock and is flagged as
                                                                        // canceled and no longer linked.
                                                                        // inv_isorderfulfilled is still set to true, and the
                                                                        // serial is pointed at the cancel tracking row.
                                                                        Guid serialnumId = ((EntityReference)_linkedserialNoRecord.Attributes["inv_serialnumberid"]).Id;
                                                                        Entity serialNumbers = service.Retrieve("inv_serialnumbers", serialnumId, new ColumnSet("inv_isorderfulfilled", "inv_instock", "inv_isordercanceled", "inv_islinked"));
                                                                        serialNumbers["inv_isorderfulfilled"] = true;
                                                                        serialNumbers["inv_instock"] = true;
                                                                        serialNumbers["inv_isordercanceled"] = true;
                                                                        serialNumbers["inv_islinked"] = false;
                                                                        serialNumbers["inv_stocktrackingid"] = new EntityReference("sm_stocktracking", stockTrackingId);
                                                                        service.Update(serialNumbers);
                                                                    }
                                                                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AllSerialNumbers));
                                                                    serializer.WriteObject(ms, serialObj);
                                                                    json = System.Text.Encoding.UTF8.GetString(ms.ToArray());
                                                                    // The same trimming applies: the {"SNO": text is
                                                                    // removed and the final closing brace is cut before
                                                                    // the list is stored.
                                                                    serialNumbersJson = json.Replace("{\"SNO\":", "");
                                                                    serialNumbersJson = serialNumbersJson.Remove(serialNumbersJson.Length - 1);


                                                                }
                                                                Entity stockTrackingRef = service.Retrieve("sm_stocktracking", stockTrackingId, new ColumnSet("inv_serialnumberslist"));

                                                                stockTrackingRef["inv_serialnumberslist"] = serialNumbersJson;
                                                                service.Update(stockTrackingRef);


                                                                // One serial tracking row is created per serial,
                                                                // with inv_isinward false on this path. Text in
                                                                // WarehouseId that is not a Guid stops the plugin
                                                                // through the catch below.
                                                                if (serialObj != null && serialObj.SNO != null && serialObj.SNO.Count > 0)
                                                                {
                                                                    for (int j = 0; j < serialObj.SNO.Count; j++)
                                                                    {

                                                                        Entity ent = new Entity("inv_serialnumbertracking");
                                                                        ent["inv_stocktrackingid"] = new EntityReference("sm_stocktracking", stockTrackingId);
                                                                        ent["inv_serialnumberid"] = new EntityReference("inv_serialnumbers", new Guid(serialObj.SNOId[j]));
                                                                        ent["inv_serialnumber"] = serialObj.SNO[j];
                                                                        try
                                                                        {
                                                                            if (serialObj.WarehouseId[j] != null && serialObj.WarehouseId[j] != "")
                                                                            {
                                                                                ent["inv_warehouse"] = new EntityReference("inv_warehouse", new Guid(serialObj.WarehouseId[j]));

                                                                            }
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            trace.Trace("StockManagementForDynamics365Sales Plugin: {0}", ex.ToString());
                                                                            throw new InvalidPluginExecutionException(string.Format("StockManagementForDynamics365Sales : {0}", ex.Message), ex);

                                                                        }

                                                                        ent["inv_isinward"] = false;



                                                                        service.Create(ent);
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

                            // The debit step reads every configuration row and runs when any row
                            // enables credit and debit, mirroring the fulfilment step.
                            if (orderLines.Entities.Count > 0)
                            {
                                //Credit Debit
                                var query_pluginconfiguration = new QueryExpression("inv_pluginconfiguration")
                                {
                                    Distinct = false,
                                    ColumnSet = new ColumnSet("inv_name", "inv_iscreditdebitenabled")
                                };


                                var pluginconfiguration_Entity = service.RetrieveMultiple(query_pluginconfiguration).Entities;



                                bool isCreditDebitEnabled = false;
                                if (pluginconfiguration_Entity.Count > 0)
                                {
                                    foreach (var item in pluginconfiguration_Entity)
                                    {
                                        if (item.Attributes.Contains("inv_iscreditdebitenabled"))
                                        {
                                            if (Convert.ToBoolean(item.Attributes["inv_iscreditdebitenabled"]))
                                            {
                                                isCreditDebitEnabled = true;
                                            }
                                        }
                                    }
                                }

                                if (isCreditDebitEnabled)
                                {
                                    Entity creDebt = new Entity("inv_creditdebittransaction");

                                    creDebt["inv_name"] = "CreditDebit-" + tempOrder.Attributes["name"];
                                    creDebt["inv_description"] = "Order Cancel - " + tempOrder.Attributes["ordernumber"];

                                    // Cancellation writes Debit, offsetting the Credit that
                                    // fulfilment wrote for the same order.
                                    creDebt["inv_creditordebit"] = "Debit";
                                    if (tempOrder.Attributes.Contains("totalamount"))
                                    {
                                        creDebt["inv_amount"] = new Money(((Money)tempOrder.Attributes["totalamount"]).Value);
                                    }
                                    creDebt["inv_relatedmodulecode"] = "salesorder";
                                    creDebt["inv_relatedmodulerecordid"] = tmpOrderId;
                                    if (tempOrder.Attributes.Contains("customerid"))
                                    {
                                        creDebt["inv_customername"] = ((EntityReference)tempOrder.Attributes["customerid"]).Name.ToString();
                                    }
                                    creDebt["inv_relatedmodulename"] = "Order";
                                    creDebt["inv_relatedmoduledisplayid"] = tempOrder.Attributes["ordernumber"].ToString();
                                    service.Create(creDebt);
                                }

                            }
                        }

                        #endregion


                        // This runs for every status of 4, even when the reversal branch was
                        // skipped because no tracking rows existed, so the cancel date is set
                        // either way.
                        if (tempStatus == 4)
                        {
                            // Only inv_canceleddate is retrieved, so the update writes that single
                            // column. DateTime.Now supplies the local time of the machine running
                            // the plugin.
                            Entity cancelledOrder = service.Retrieve("salesorder", salesOrderId, new ColumnSet("inv_canceleddate"));

                            cancelledOrder["inv_canceleddate"] = DateTime.Now;

                            service.Update(cancelledOrder);
                        }
                    }

                }
                catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                {
                    // Service faults are wrapped with the fault's message and are not traced,
                    // while every other exception is traced in full before being wrapped.
                    throw new InvalidPluginExecutionException(string.Format("An error occurred in plug-in. : {0}", ex.Message), ex);

                }

                catch (Exception ex)
                {
                    trace.Trace("StockManagementForDynamics365Sales Plugin: {0}", ex.ToString());
                    throw new InvalidPluginExecutionException(string.Format("StockManagementForDynamics365Sales : {0}", ex.Message), ex);

                }

            }
        }

        #region "AES Encryption/Decryption"
        /// <summary>
        /// Encrypts ASCII text with AES in CBC mode and returns the ciphertext as Base64. The
        /// 32-byte SHA-256 digest of the fixed key text, held in aesIV, becomes the AES key, so AES
        /// runs with a 256-bit key. The IV is a new 16-byte array. DecryptString builds the same
        /// key and IV, so it reverses this method.
        /// </summary>
        public string EncryptString(string plainText)
        {

            string key = "<secret-key>";
            SHA256Managed sha256Hash = new SHA256Managed();
            byte[] aesIV = sha256Hash.ComputeHash(Encoding.ASCII.GetBytes(key));
            byte[] newIV = new byte[16];

            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;

            // The digest fills Key, and the 16-byte array fills IV, matching AES's block size.
            aes.Key = aesIV;
            aes.IV = newIV;
            MemoryStream encryptionStream = new MemoryStream();
            ICryptoTransform crypt = aes.CreateEncryptor();
            CryptoStream cryptoStream = new CryptoStream(encryptionStream, crypt, CryptoStreamMode.Write);
            byte[] plainBytes = Encoding.ASCII.GetBytes(plainText);

            cryptoStream.Write(plainBytes, 0, plainBytes.Length);
            // FlushFinalBlock writes the last padded block, and ToArray is read only afterwards so
            // the output is complete. Under the default PKCS7 padding, 5 plaintext bytes become 16
            // cipher bytes, and 16 plaintext bytes become 32.
            cryptoStream.FlushFinalBlock();

            byte[] cryptBytes = encryptionStream.ToArray();

            encryptionStream.Close();
            cryptoStream.Close();

            // Base64 needs 4 characters for every 3 bytes, rounded up, so 16 cipher bytes become
            // 24 characters.
            string cryptText = Convert.ToBase64String(cryptBytes, 0, cryptBytes.Length);
            return cryptText;
        }

        /// <summary>
        /// Reverses EncryptString. It decodes the Base64, pushes the bytes through a write-mode
        /// decrypting CryptoStream into a MemoryStream, and reads the result as ASCII. Key and IV
        /// are derived exactly as in EncryptString.
        /// </summary>
        public string DecryptString(string cipherText)
        {
            string key = "<secret-key>";
            SHA256Managed sha256Hash = new SHA256Managed();
            byte[] aesIV = sha256Hash.ComputeHash(Encoding.ASCII.GetBytes(key));
            byte[] newIV = new byte[16];

            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;

            aes.Key = aesIV;
            aes.IV = newIV;

            MemoryStream encryptionStream = new MemoryStream();
            ICryptoTransform crypt = aes.CreateDecryptor();
            CryptoStream cryptoStream = new CryptoStream(encryptionStream, crypt, CryptoStreamMode.Write);

            string plainText = String.Empty;
            try
            {
                // Text that is not valid Base64 throws FormatException here. A wrong key or
                // damaged input makes FlushFinalBlock throw on the padding. Either exception
                // leaves the method after the finally block has run.
                byte[] cryptBytes = Convert.FromBase64String(cipherText);
                cryptoStream.Write(cryptBytes, 0, cryptBytes.Length);
                cryptoStream.FlushFinalBlock();

                byte[] plainBytes = encryptionStream.ToArray();
                // The bytes are read as ASCII, matching how EncryptString encoded the plaintext.
                plainText = Encoding.ASCII.GetString(plainBytes, 0, plainBytes.Length);
            }
            finally
            {
                // Both streams are closed even when decryption throws, the crypto stream first:
                // closing it flushes into the memory stream.
                cryptoStream.Close();
                encryptionStream.Close();
            }

            return plainText;
        }
        #endregion
    }



}
