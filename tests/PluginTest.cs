/*
 * Base for the plug-in tests: each test class instance gets its own in-memory service, acting as a
 * new user whose systemuser record already exists. Add, Ref and Line put records in place, and Run
 * hands a plug-in a context and service provider built like the platform's. Get and All read back
 * with every column, so assertions see all the plug-in wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using PlatformStandIn;

namespace InventoryPlugins.Tests
{
    /// <summary>
    /// Runs a plug-in on the platform stand-in as the platform would, with a fresh store for each test.
    /// </summary>
    public abstract class PluginTest
    {
        /// <summary>
        /// The same id serves as the context's UserId and the service's acting user, and the
        /// constructor stores a systemuser with it so a plug-in can look up the current user.
        /// </summary>
        protected readonly Guid UserId = Guid.NewGuid();
        protected readonly InMemoryOrganizationService Service;

        protected PluginTest()
        {
            Service = new InMemoryOrganizationService(UserId);
            Service.Create(new Entity("systemuser", UserId) { ["fullname"] = "Alex Seller", ["yomifullname"] = "Alex Seller" });
        }

        /// <summary>
        /// The record has no id, so Create assigns a new Guid and returns it.
        /// </summary>
        protected Guid Add(string logicalName, params (string Name, object Value)[] attributes)
        {
            Entity record = new Entity(logicalName);
            foreach ((string name, object value) in attributes)
            {
                record[name] = value;
            }
            return Service.Create(record);
        }

        protected static EntityReference Ref(string logicalName, Guid id)
        {
            return new EntityReference(logicalName, id);
        }

        /// <summary>A sales order line; a bundled component (type 3) points at its bundle's line.</summary>
        protected Guid Line(Guid orderId, Guid productId, decimal quantity, int productType = 1, Guid? bundleLine = null)
        {
            Guid lineId = Add("salesorderdetail",
                ("salesorderid", Ref("salesorder", orderId)), ("productid", Ref("product", productId)),
                ("quantity", quantity), ("producttypecode", new OptionSetValue(productType)), ("priceperunit", new Money(30m)));
            if (bundleLine.HasValue)
            {
                // The bundle link is added by a later Update, stored as the Guid itself, and only
                // for lines given a bundle line.
                Service.Update(new Entity("salesorderdetail", lineId) { ["parentbundleid"] = bundleLine.Value });
            }
            return lineId;
        }

        protected void Run(IPlugin plugin, Entity target, string message = "Update", Guid? createdId = null)
        {
            PluginExecutionContext context = new PluginExecutionContext { MessageName = message, UserId = UserId };
            context.InputParameters["Target"] = target;
            // Only runs that pass createdId get the id output parameter, as after a platform
            // Create.
            if (createdId.HasValue)
            {
                context.OutputParameters["id"] = createdId.Value;
            }
            // A new provider and context are built for each run, but Service is shared, so records
            // written by one run are seen by the next within a test.
            plugin.Execute(new PluginServiceProvider(Service, context));
        }

        protected Entity Get(string logicalName, Guid id)
        {
            return Service.Retrieve(logicalName, id, new ColumnSet(true));
        }

        protected List<Entity> All(string logicalName)
        {
            // No order is given, so rows come back in creation order, which the sequence
            // assertions depend on.
            return Service.RetrieveMultiple(new QueryExpression(logicalName) { ColumnSet = new ColumnSet(true) }).Entities.ToList();
        }

        protected static EntityReference[] Recipients(Entity email)
        {
            return ((Entity[])email["to"]).Select(party => (EntityReference)party["partyid"]).ToArray();
        }
    }
}
