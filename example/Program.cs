// Does the platform's part once: puts a product, a sales order and the configuration into the
// in-memory stand-in, then runs the plug-ins as the platform does when the order is fulfilled.
using System;
using System.Linq;
using Microsoft.Crm.Sdk.Samples;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using PlatformStandIn;

// One id serves as both the context's UserId and the service's acting user, so anything the
// plug-ins record for the current user points at the systemuser created with it.
Guid actingUserId = Guid.NewGuid();
InMemoryOrganizationService service = new InMemoryOrganizationService(actingUserId);

// Builds a record from name/value pairs and stores it; the record carries no id, so the store
// assigns a new Guid and returns it.
Guid Create(string logicalName, params (string Name, object Value)[] attributes)
{
    Entity record = new Entity(logicalName);
    foreach ((string name, object value) in attributes)
    {
        record[name] = value;
    }
    return service.Create(record);
}

// Created directly rather than through Create because the id must be actingUserId; the store keeps
// an id that is given.
service.Create(new Entity("systemuser", actingUserId) { ["fullname"] = "Alex Seller", ["yomifullname"] = "Alex Seller" });
Guid buyerId = Create("systemuser", ("fullname", "Dana Buyer"), ("yomifullname", "Dana Buyer"));
Guid managerId = Create("systemuser", ("fullname", "Sam Manager"), ("yomifullname", "Sam Manager"));

Guid supplierId = Create("new_supplier", ("new_name", "Northwind Supplies"));
Guid warehouseId = Create("inv_warehouse", ("inv_name", "Main warehouse"));
// Stock 10 with a reorder quantity of 5: the order line below asks for 7, which would leave 3 in
// stock, under 5.
Guid productId = Create("product",
    ("name", "Desk lamp"), ("sm_managestock", true), ("inv_hasserialnumber", false),
    ("new_stock", 10m), ("sm_totaloutward", 0m),
    ("new_isminimumstockenable", true), ("new_minimumstock", 2m),
    ("inv_enablereordering", true), ("inv_reorderquantity", 5m),
    ("inv_supplierid", new EntityReference("new_supplier", supplierId)));
// Price row of 12.50; with a reorder quantity of 5 this gives the 5 × 12.50 = 62.50 purchase order
// amount seen in the reorder tests.
Create("productpricelevel", ("productid", new EntityReference("product", productId)), ("amount", new Money(12.50m)));

// The total is the line's quantity times its unit price, 7 × 30 = 210, and the status already has
// the same value that the update below sends.
Guid orderId = Create("salesorder",
    ("name", "Lamps for the office"), ("ordernumber", "ORD-01001"),
    ("customerid", new EntityReference("account", Guid.NewGuid()) { Name = "Contoso Ltd" }),
    ("owninguser", new EntityReference("systemuser", actingUserId)),
    ("totalamount", new Money(210m)), ("statuscode", new OptionSetValue(100001)));
Create("salesorderdetail",
    ("salesorderid", new EntityReference("salesorder", orderId)), ("productid", new EntityReference("product", productId)),
    ("quantity", 7m), ("producttypecode", new OptionSetValue(1)), ("priceperunit", new Money(30m)));
// The warehouse split is a JSON array with one entry taking all 7 units from one warehouse and
// supplier; the Guids are concatenated in their hyphenated text form.
Create("inv_linkorderproductwarehouse",
    ("inv_order", new EntityReference("salesorder", orderId)), ("inv_productid", new EntityReference("product", productId)),
    ("inv_quantity", 7m),
    ("inv_warehouselinkjson", "[{\"WarehouseId\":\"" + warehouseId + "\",\"WarehouseName\":\"Main warehouse\",\"SelectedQty\":7,\"SupplierId\":\"" + supplierId + "\"}]"));

// The reorder mail recipients are a comma-separated list of the two systemuser ids above.
Create("inv_pluginconfiguration",
    ("inv_name", "Inventory"), ("inv_ismailenabled", true), ("inv_iswarehouseenabled", true), ("inv_iscreditdebitenabled", true),
    ("inv_reorderingemailuserids", buyerId + "," + managerId));
// The transfer type's code matches one entry of the mail reasons list used in the mail tests.
Create("sm_transfertype", ("sm_name", "Order"), ("sm_code", "code-order"), ("sm_inwardoroutward", "Outward"));

// The order's status is set to fulfilled: the platform runs the validation, then the stock update.
void Run(IPlugin plugin, Entity target)
{
    // Each run gets a fresh context and provider but the same service, so records written by one
    // plug-in are read by the next in this order.
    PluginExecutionContext context = new PluginExecutionContext { MessageName = "Update", UserId = actingUserId };
    context.InputParameters["Target"] = target;
    plugin.Execute(new PluginServiceProvider(service, context));
}

// The target holds only the order's key and status, and the same object goes to both plug-ins.
Entity fulfilled = new Entity("salesorder", orderId) { ["salesorderid"] = orderId, ["statuscode"] = new OptionSetValue(100001) };
Run(new ValidateInventorySalesOrder(), fulfilled);
Run(new StockPluginUpdate(), fulfilled);
// The product's stock fell below its reorder quantity, so its update runs the reorder.
Run(new ReOrder_Outward(), new Entity("product", productId) { ["productid"] = productId });

// Only columns the record has are printed; lookups show their name when set, else their id, money
// two decimals, and option sets their number.
void Print(string title, Entity record, params string[] columns)
{
    Console.WriteLine(title);
    foreach (string column in columns.Where(record.Contains))
    {
        object value = record[column];
        string text = value switch
        {
            EntityReference reference => reference.LogicalName + " " + (reference.Name ?? reference.Id.ToString()),
            Money money => money.Value.ToString("0.00"),
            OptionSetValue option => option.Value.ToString(),
            _ => Convert.ToString(value),
        };
        Console.WriteLine("  " + column + ": " + text);
    }
}

// Reads a whole table with every column; Single throws unless the run left exactly one row, so the
// printout stops if a record is missing or doubled.
Entity All(string logicalName) => service.RetrieveMultiple(new QueryExpression(logicalName) { ColumnSet = new ColumnSet(true) }).Entities.Single();

Print("Product", service.Retrieve("product", productId, new ColumnSet(true)), "name", "new_stock", "sm_totaloutward");
Print("Stock tracking", All("sm_stocktracking"), "sm_description", "sm_quantity", "sm_typecode", "inv_warehouse", "inv_supplier", "inv_ordercustomer");
Print("Credit/debit entry", All("inv_creditdebittransaction"), "inv_creditordebit", "inv_amount", "inv_description");
Print("Purchase order", All("new_purchaseorder"), "new_ponumber", "new_status", "new_amount");
Print("Purchase order line", All("new_purchase_order_product"), "new_poproductname", "new_poproductquantity", "new_poproductprice", "new_poproducteamount");
Entity email = All("email");
Print("Email", email, "subject", "statuscode");
// The recipients are activity-party entities; each party's user is looked up again to print its
// full name.
Console.WriteLine("  to: " + string.Join(", ", ((Entity[])email["to"]).Select(party => service.Retrieve("systemuser", ((EntityReference)party["partyid"]).Id, new ColumnSet("fullname"))["fullname"])));
Console.WriteLine("  description: " + email["description"]);
