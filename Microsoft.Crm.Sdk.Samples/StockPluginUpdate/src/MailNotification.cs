/*
 * When a record is created, this plugin checks the first plugin configuration record. If mail is
 * enabled there and the new stock tracking record's transfer type code is one of the configured
 * reason codes, it emails a stock change summary from the calling user to the configured users.
 * The summary covers product, serial numbers, quantity and stock totals. Control runs from the
 * context's output id to the stock tracking row, then its transfer type, then the product and the
 * caller's name, and finally a created email activity that a SendEmailRequest sends. Any exception
 * in the Create branch is traced and rethrown as an InvalidPluginExecutionException.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Text;
using System.Net;
using Microsoft.Crm.Sdk.Messages;

namespace Microsoft.Crm.Sdk.Samples
{
    public class MailNotification:IPlugin
    {
        /// <summary>
        /// The platform calls this entry point and passes the tracing service, the execution
        /// context and the service factory through the provider.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            IPluginExecutionContext context = (IPluginExecutionContext)
            serviceProvider.GetService(typeof(IPluginExecutionContext));

            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service runs as context.UserId, so every retrieve and the email creation use the
            // calling user's rights.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            // Upper-casing makes the message check case-insensitive; any other message leaves the
            // method without doing anything.
            if (context.MessageName.ToUpper() == "CREATE")
            {
                try
                {
                    // The id comes from OutputParameters and is later retrieved as an
                    // sm_stocktracking record, so the step only works where Create has already
                    // produced that key.
                    Guid id = new Guid(context.OutputParameters["id"].ToString());
                    // The query has no criteria, so it returns every configuration record; only
                    // Entities[0] is ever read.
                    QueryExpression query = new QueryExpression
                    {
                        EntityName = "inv_pluginconfiguration",
                        ColumnSet = new ColumnSet("inv_name", "inv_userids", "inv_reasons", "inv_ismailenabled"),
                    };
                    EntityCollection configEntities = service.RetrieveMultiple(query);
                    // With no configuration record nothing is sent and no error is raised.
                    if (configEntities.Entities.Count > 0)
                    {
                        var serialNumbers = "";
                        var currentInventory = "";
                        var totalInwards = "";
                        var totalOutwards = "";
                        var mailEnable = false;
                        // A missing flag leaves mailEnable false, which turns mail off.
                        if (configEntities.Entities[0].Attributes.Contains("inv_ismailenabled"))
                        {
                            mailEnable = Convert.ToBoolean(configEntities.Entities[0].Attributes["inv_ismailenabled"]);
                        }
                        if (mailEnable == true)
                        {
                            // An empty reasons field is left out of the record and matches no
                            // code.
                            var reasons = Convert.ToString(configEntities.Entities[0].GetAttributeValue<object>("inv_reasons"));
                            // Codes are split on commas without trimming, so "A,B" gives {"A","B"}
                            // but "A, B" gives {"A"," B"}.
                            var reasonCodes = reasons.Split(',');
                            
                            Entity stockTracking = service.Retrieve("sm_stocktracking", id, new ColumnSet("inv_serialnumberslist", "sm_typecode", "sm_quantity", "inv_productid"));
                            // The sm_typecode lookup must be set; if it is missing the indexer
                            // throws and the catch block reports it.
                            Guid transferTypeId = ((EntityReference)stockTracking.Attributes["sm_typecode"]).Id;
                            Entity transferType = service.Retrieve("sm_transfertype", transferTypeId, new ColumnSet("sm_code", "sm_inwardoroutward"));
                            var code = transferType.Attributes["sm_code"].ToString();
                            // LINQ Contains uses default string equality, so the match is exact
                            // and case-sensitive; only matching transfer types send mail.
                            if (reasonCodes.Contains(code))
                            {
                                // The lookup's display name, not the code, is shown as the Reason
                                // in the email.
                                var typeCode = ((EntityReference)stockTracking.Attributes["sm_typecode"]).Name.ToString();
                                List<string> serialNumberList = new List<string>();
                                var inputSerialNumber = "";
                                if (stockTracking.Attributes.Contains("inv_serialnumberslist"))
                                {
                                    serialNumbers = stockTracking.Attributes["inv_serialnumberslist"].ToString();                                        
                                    // The field holds a JSON array of strings, e.g. ["S1","S2"],
                                    // which is deserialized into the list.
                                    MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(serialNumbers));
                                    DataContractJsonSerializer ser = new DataContractJsonSerializer(serialNumberList.GetType());
                                    serialNumberList = ser.ReadObject(ms) as List<string>;
                                    ms.Close();  
                                    // The loop joins entries with commas without spaces, so
                                    // ["S1","S2"] becomes "S1,S2" and an empty list leaves an
                                    // empty string.
                                    for (int i = 0; i < serialNumberList.Count; i++)
                                    {
                                        if (i == 0)
                                            inputSerialNumber = serialNumberList[i];
                                        else
                                            inputSerialNumber = inputSerialNumber + ","+serialNumberList[i]; 
                                    }
                                        
                                }
                                var reasonType = transferType.Attributes["sm_inwardoroutward"].ToString();
                                var quantity = Convert.ToDouble(stockTracking.Attributes["sm_quantity"]);
                                // Formatting with N2 and parsing back rounds the value to two
                                // decimals and drops trailing zeros, e.g. 3.456 gives "3.46" and 5
                                // gives "5".
                                var inputQuantity = Convert.ToDouble(quantity.ToString("N2")).ToString();
                                Guid productId = ((EntityReference)stockTracking.Attributes["inv_productid"]).Id;
                                Entity product = service.Retrieve("product", productId, new ColumnSet("name", "new_stock", "sm_totalinward", "sm_totaloutward"));
                                var productName = product.Attributes["name"].ToString();
                                // A missing stock or total field leaves its string empty, so the
                                // email shows that label with no value.
                                if (product.Attributes.Contains("new_stock"))
                                {
                                    currentInventory = Convert.ToDouble(Convert.ToDouble(product.Attributes["new_stock"]).ToString("N2")).ToString();
                                }
                                if (product.Attributes.Contains("sm_totalinward"))
                                {
                                    totalInwards = Convert.ToDouble(Convert.ToDouble(product.Attributes["sm_totalinward"]).ToString("N2")).ToString();
                                }
                                if (product.Attributes.Contains("sm_totaloutward"))
                                {
                                    totalOutwards = Convert.ToDouble(Convert.ToDouble(product.Attributes["sm_totaloutward"]).ToString("N2")).ToString();
                                }
                                Guid userId = context.UserId;
                                // This looks up the caller's full name for the signature; the only
                                // condition is equality on systemuserid.
                                query = new QueryExpression
                                {
                                    Distinct = true,
                                    EntityName = "systemuser",
                                    ColumnSet = new ColumnSet("fullname"),
                                    Criteria =
                                {
                                        Filters =
                                        {
                                             new FilterExpression
                                             {
                                               FilterOperator = LogicalOperator.And,
                                               Conditions =
                                               {
                                                  new ConditionExpression("systemuserid", ConditionOperator.Equal, context.UserId),
                                               }
                                            }
                                        }
                                    }
                                };
                                  EntityCollection userentities = service.RetrieveMultiple(query);
                                  // Entities[0] assumes the caller was found; an empty result
                                  // throws and reaches the catch block.
                                  var username =userentities.Entities[0].Attributes["fullname"];
                                // The sender party is the calling user, the same identity the
                                // service runs as.
                                Entity[] from = new Entity[]{
                                              new Entity("activityparty")  
                                              {
                                                ["partyid"] = new EntityReference("systemuser", userId),
                                              } // from email  
                                         };

                                // inv_userids must hold comma-separated systemuser GUIDs. One
                                // party is built per entry, and a malformed or missing value
                                // throws before anything is created.
                                var userIds = configEntities.Entities[0].Attributes["inv_userids"];
                                var to = userIds.ToString();
                                var toIds = to.Split(',');
                                var toParty = new Entity[toIds.Length];
                                for (int i = 0; i < toIds.Length; i++)
                                {
                                    Guid recipientId = Guid.Parse(toIds[i]);
                                    var recipient = new Entity("activityparty")
                                    {
                                        ["partyid"] = new EntityReference("systemuser", recipientId)
                                    };
                                    toParty[i] = recipient;
                                }
                                Entity email = new Entity();
                                email.LogicalName = "email";
                                email["subject"] = "Inventory Notification";
                                var emailBody = "";
                                
                                // Text values are HTML-encoded before insertion; the numeric
                                // strings are added as-is because they come from number
                                // formatting.
                                emailBody = emailBody + "Hi,<div><br><div id=\"signature\"></div><div>This is the stock change notification.</div></div>"+
                                    "<div><br></div><div><b>Product Name:</b> "+ WebUtility.HtmlEncode(productName) +"</div>";
                                // The serial number line appears only when at least one serial was
                                // deserialized.
                                if (inputSerialNumber != "" && inputSerialNumber != null)
                                {
                                    emailBody = emailBody + "<div><b>Serial Numbers:</b> " + WebUtility.HtmlEncode(inputSerialNumber) + "</div>";
                                }
                                // The inward/outward value prefixes the quantity label, so the
                                // heading reflects the transfer direction.
                                emailBody = emailBody + "<div><b>Reason:</b> "+ WebUtility.HtmlEncode(typeCode) + "</div>"+
                                    "<div><b>" + WebUtility.HtmlEncode(reasonType) + " Quantity:</b> "+ inputQuantity +"</div>"+
                                    "<div><b>Current Stock:</b>&nbsp;" + currentInventory + "</div>" +
                                    "<div><b>Total Inwards:</b>&nbsp;" + totalInwards + "</div>" +
                                    "<div><b>Total Outwards:</b>&nbsp;" + totalOutwards + "</div>" +
                                    "<div><br></div><div>Thank You,</div><div>" + WebUtility.HtmlEncode(Convert.ToString(username)) + "</div>" +
                                    "<div><br></div><div><br></div>";
                                email["description"] = emailBody;
                                email["to"] = toParty;
                                email["from"] = from;
                                email["actualdurationminutes"] = 1;
                                // The email must exist as an activity before SendEmailRequest can
                                // reference it by id.
                                Guid emailActivityId = service.Create(email);
                                var sendEmailRequest = new SendEmailRequest();
                                sendEmailRequest.EmailId = emailActivityId;
                                // With IssueSend true the platform actually sends the message
                                // instead of only marking it as sent.
                                sendEmailRequest.IssueSend = true;
                                sendEmailRequest.TrackingToken = "";

                                service.Execute(sendEmailRequest);
                            }
                        }
                    }
                }
                
                catch (Exception e)
                {
                    // The full exception, including the stack, is traced, and the wrapped
                    // exception keeps the original as its inner exception. The platform then
                    // reports the message as the error of the triggering operation.
                    tracingService.Trace("StockManagementForDynamics365Sales in mail functionality: {0}", e.ToString());
                    throw new InvalidPluginExecutionException($"Handling custom exception : {e.Message}", e);
                }
            }
        }
    }
}
