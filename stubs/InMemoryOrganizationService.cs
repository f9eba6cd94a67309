// Stand-in for the Dynamics 365 platform: an in-memory organization service that keeps records by
// logical name and id, with only what the plug-ins call. It is not the platform's own service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace PlatformStandIn
{
    public class InMemoryOrganizationService : IOrganizationService
    {
        private class Store
        {
            public readonly Dictionary<string, List<Entity>> Tables = new Dictionary<string, List<Entity>>();
            public DateTime LastCreatedOn = DateTime.MinValue;
        }

        private readonly Store store;

        public Guid UserId { get; }

        public InMemoryOrganizationService(Guid userId) : this(new Store(), userId)
        {
        }

        private InMemoryOrganizationService(Store store, Guid userId)
        {
            this.store = store;
            UserId = userId;
        }

        /// <summary>The same records, acted on by another user.</summary>
        public InMemoryOrganizationService ActingAs(Guid userId)
        {
            // The user given here changes only what WhoAmI reports; no privilege is checked,
            // unlike the platform, which runs each call under that user's security roles.
            return new InMemoryOrganizationService(store, userId);
        }

        public Guid Create(Entity entity)
        {
            Guid id = entity.Id != Guid.Empty ? entity.Id : Guid.NewGuid();
            Entity record = Copy(entity, null);
            record.Id = id;
            record[entity.LogicalName + "id"] = id;
            if (!record.Contains("createdon"))
            {
                // A later record always sorts after an earlier one, even within one clock tick.
                DateTime now = DateTime.UtcNow;
                store.LastCreatedOn = now > store.LastCreatedOn ? now : store.LastCreatedOn.AddTicks(1);
                record["createdon"] = store.LastCreatedOn;
            }
            if (!store.Tables.TryGetValue(entity.LogicalName, out List<Entity> table))
            {
                store.Tables[entity.LogicalName] = table = new List<Entity>();
            }
            table.Add(record);
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Copy(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            Entity record = Find(entity.LogicalName, entity.Id);
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                record[attribute.Key] = attribute.Value;
            }
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only a QueryExpression is handled here; any other query type fails this cast,
            // whereas the platform also accepts FetchExpression and QueryByAttribute.
            QueryExpression expression = (QueryExpression)query;
            IEnumerable<Entity> rows = store.Tables.TryGetValue(expression.EntityName, out List<Entity> table)
                ? table.Where(row => Passes(row, expression.Criteria))
                : Enumerable.Empty<Entity>();
            // Stable sorts applied from the last order to the first leave the first order leading.
            foreach (OrderExpression order in expression.Orders.Reverse())
            {
                Func<Entity, object> key = row => Plain(row.GetAttributeValue<object>(order.AttributeName));
                rows = order.OrderType == OrderType.Descending ? rows.OrderByDescending(key) : rows.OrderBy(key);
            }
            return new EntityCollection(rows.Select(row => Copy(row, expression.ColumnSet)).ToList()) { EntityName = expression.EntityName };
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request is WhoAmIRequest)
            {
                WhoAmIResponse response = new WhoAmIResponse();
                response.Results["UserId"] = UserId;
                return response;
            }
            // Sending only marks the email record with statecode 1 and statuscode 3 in this stub;
            // nothing is delivered, unlike the platform, which sends the message.
            if (request is SendEmailRequest send)
            {
                Entity sent = new Entity("email", send.EmailId);
                sent["statecode"] = new OptionSetValue(1);
                sent["statuscode"] = new OptionSetValue(3);
                Update(sent);
                return new SendEmailResponse();
            }
            // Any other request throws here, while the platform executes many more messages.
            throw new NotSupportedException("The stand-in does not execute " + request.RequestName + ".");
        }

        /// <summary>
        /// Delete, Associate and Disassociate all throw NotSupportedException in this stub, while
        /// the platform carries them out.
        /// </summary>
        public void Delete(string entityName, Guid id)
        {
            throw new NotSupportedException();
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        private Entity Find(string entityName, Guid id)
        {
            Entity record = null;
            if (store.Tables.TryGetValue(entityName, out List<Entity> table))
            {
                record = table.FirstOrDefault(row => row.Id == id);
            }
            if (record == null)
            {
                string message = entityName + " With Id = " + id + " Does Not Exist";
                throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));
            }
            return record;
        }

        /// <summary>A copy holding the asked columns that the record has, with its primary key; all of them without a column set.</summary>
        private static Entity Copy(Entity record, ColumnSet columnSet)
        {
            Entity copy = new Entity(record.LogicalName, record.Id);
            string primaryKey = record.LogicalName + "id";
            foreach (KeyValuePair<string, object> attribute in record.Attributes)
            {
                if (columnSet == null || columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key) || attribute.Key == primaryKey)
                {
                    copy[attribute.Key] = attribute.Value;
                }
            }
            return copy;
        }

        private static bool Passes(Entity row, FilterExpression filter)
        {
            IEnumerable<bool> results = filter.Conditions.Select(condition => Passes(row, condition))
                .Concat(filter.Filters.Select(nested => Passes(row, nested)));
            return filter.FilterOperator == LogicalOperator.Or ? results.Any(result => result) : results.All(result => result);
        }

        private static bool Passes(Entity row, ConditionExpression condition)
        {
            object value = row.Contains(condition.AttributeName) ? row[condition.AttributeName] : null;
            switch (condition.Operator)
            {
                case ConditionOperator.NotNull:
                    return value != null;
                case ConditionOperator.Equal:
                    return SameValue(Plain(value), Plain(condition.Values[0]));
                default:
                    // Only NotNull and Equal conditions are evaluated in this stub; the platform
                    // supports many more operators.
                    throw new NotSupportedException("The stand-in does not filter with " + condition.Operator + ".");
            }
        }

        /// <summary>A lookup, option set or money by its underlying value.</summary>
        private static object Plain(object value)
        {
            if (value is EntityReference reference) return reference.Id;
            if (value is OptionSetValue option) return option.Value;
            if (value is Money money) return money.Value;
            return value;
        }

        private static bool SameValue(object stored, object wanted)
        {
            if (stored == null || wanted == null)
            {
                return false;
            }
            if (stored is Guid || wanted is Guid)
            {
                return Guid.TryParse(stored.ToString(), out Guid left) && Guid.TryParse(wanted.ToString(), out Guid right) && left == right;
            }
            if (stored is string text && wanted is string wantedText)
            {
                return string.Equals(text, wantedText, StringComparison.OrdinalIgnoreCase);
            }
            if (IsNumber(stored) && IsNumber(wanted))
            {
                return Convert.ToDecimal(stored) == Convert.ToDecimal(wanted);
            }
            return stored.Equals(wanted);
        }

        private static bool IsNumber(object value)
        {
            return value is int || value is long || value is decimal || value is double || value is float;
        }
    }
}
