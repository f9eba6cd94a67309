/*
 * Acts as a Dataverse plugin that turns a stock tracking record's serial number list into serial
 * number and serial number tracking records. The Target must be an sm_stocktracking entity
 * carrying its own id, and the list is read as a JSON array of strings. When the record is flagged
 * as coming from product configuration, an inward movement creates one serial number record per
 * entry and an inward tracking record linked to it. An outward movement instead loads existing
 * serial numbers from a parallel JSON list of ids, marks them out of stock and adds outward
 * tracking records. A separate check on the PO invoice completed flag runs the same inward path,
 * and a record with both flags set goes through both checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace addSerialNumbers
{
    /// <summary>
    /// Registered as a plugin step, so the platform builds an instance and calls Execute with a
    /// service provider for each triggering message.
    /// </summary>
    public class addSerialNumber : IPlugin
    {
        /// <summary>
        /// Reads every input from the Target entity in the execution context, so product, supplier,
        /// warehouse and list attributes must be present in that Target rather than only on the
        /// stored record.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Obtain the tracing service
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // Obtain the execution context service  
            IPluginExecutionContext context = (IPluginExecutionContext)
            serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Only messages whose Target is a full Entity are handled; a Target of any other type,
            // or none, ends the call with no work done.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                Entity entity = (Entity)context.InputParameters["Target"];

                // Registration on other tables is tolerated by returning early here before any
                // service is created.
                if (entity.LogicalName != "sm_stocktracking")
                { return; } // Sm_stracking Entity Exit conditions

                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Every create, retrieve and update below runs as the user who triggered the
                // event, so that user's privileges apply to the serial number tables.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                // Without the stock tracking id in the Target there is nothing to link the new
                // records to, so both blocks below are skipped.
                if (entity.Attributes.Contains("sm_stocktrackingid"))
                {
                    Guid stocktrackingid = new Guid(entity.Attributes["sm_stocktrackingid"].ToString());

                    if (entity.Attributes.Contains("inv_isfromproductconfiguration") )
                    {
                        // A boolean true attribute prints as "True", so only a boolean set to true
                        // passes; false, or a value of another type, skips this block.
                        if ( entity.Attributes["inv_isfromproductconfiguration"].ToString() == "True")
                        {
                            // Both the direction flag and the serial list must be in the Target
                            // together; an update that sends only one of them does nothing here.
                            if (entity.Attributes.Contains("inv_isinwardoroutward") && entity.Attributes.Contains("inv_serialnumberslist"))
                            {
                                // "True" means inward (new stock); any other value takes the
                                // outward branch below.
                                if(entity.Attributes["inv_isinwardoroutward"].ToString() == "True")
                                {
                                    try
                                    {
                                        // Serial Numbers Deserialize
                                        string Encodedserialnos = entity.Attributes["inv_serialnumberslist"].ToString();
                                        List<string> sernolist = new List<string>();
                                        // The string is encoded as UTF-16 and the JSON reader
                                        // detects that encoding; for example ["A1","A2"] yields a
                                        // list of two strings, while text that is not a JSON
                                        // string array throws and is caught below.
                                        using (MemoryStream memoryStream = new MemoryStream(Encoding.Unicode.GetBytes(Encodedserialnos)))
                                        {
                                            DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(List<string>));
                                            sernolist = (List<string>)jsonSerializer.ReadObject(memoryStream); }
                                        

                                        // The casts require these three lookups in the Target; a
                                        // missing one throws inside the try and is rethrown as a
                                        // plugin exception.
                                        Guid ProdId = ((EntityReference)entity.Attributes["inv_productid"]).Id;
                                        Guid suppId = ((EntityReference)entity.Attributes["inv_supplier"]).Id;
                                        Guid warId = ((EntityReference)entity.Attributes["inv_warehouse"]).Id;

                                        // A JSON literal null deserializes to null and [] to an
                                        // empty list; both skip the loop without error.
                                        if (sernolist != null)
                                        {
                                            if (sernolist.Count > 0)
                                            {
                                                for (int i = 0; i < sernolist.Count; i++)
                                                {
                                                    // Req Data for Serial numbers
                                                    Entity snomodel = new Entity("inv_serialnumbers");
                                                    // The display name is the serial prefixed with
                                                    // "SNO-", so serial A1 becomes "SNO-A1".
                                                    snomodel["inv_name"] = "SNO-" + sernolist[i];
                                                    snomodel["inv_serialnumber"] = sernolist[i];
                                                    // A new serial number starts in stock, not linked to
                                                    // an order, and neither fulfilled nor canceled.
                                                    snomodel["inv_instock"] = true;
                                                    snomodel["inv_isorderfulfilled"] = false;
                                                    snomodel["inv_isordercanceled"] = false;
                                                    snomodel["inv_islinked"] = false;
                                                    snomodel["inv_stocktrackingid"] = new EntityReference("sm_stocktracking", stocktrackingid);
                                                    snomodel["inv_productid"] = new EntityReference("product", ProdId);
                                                    snomodel["inv_supplier"] = new EntityReference("new_supplier", suppId);
                                                    snomodel["inv_warehouse"] = new EntityReference("inv_warehouse", warId);

                                                    // Create must come first because its returned id is
                                                    // the lookup the tracking record points to.
                                                    var snoid = service.Create(snomodel);

                                                    // Create serialnumber tracking
                                                    Entity snomodeltrack = new Entity("inv_serialnumbertracking");
                                                    snomodeltrack["inv_warehouse"] = new EntityReference("inv_warehouse", warId);
                                                    snomodeltrack["inv_supplier"] = new EntityReference("new_supplier", suppId);
                                                    snomodeltrack["inv_stocktrackingid"] = new EntityReference("sm_stocktracking", stocktrackingid);
                                                    snomodeltrack["inv_serialnumberid"] = new EntityReference("inv_serialnumbers", snoid);
                                                    // Marks this tracking entry as an inward movement,
                                                    // the counterpart of the false set on the outward
                                                    // branch.
                                                    snomodeltrack["inv_isinward"] =  true;
                                                    snomodeltrack["inv_productid"] = new EntityReference("product", ProdId);
                                                    snomodeltrack["inv_serialnumber"] = sernolist[i];
                                                    service.Create(snomodeltrack);
                                                }
                                            }
                                        }


                                    }
                                    catch (Exception ex)
                                    {
                                        // Any failure in this block becomes the platform's plugin
                                        // exception, with the original message appended to the
                                        // prefix and the original kept as inner exception; records
                                        // created before the failure are not removed here.
                                        throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                                    }
                                }
                                else
                                {
                                    // Deserialize serailno list
                                    string Encodedserialnos = entity.Attributes["inv_serialnumberslist"].ToString();
                                    // This outward branch has no try/catch, so parse, lookup and
                                    // retrieve failures surface as their original exception types.
                                    List<string> sernolist = new List<string>();
                                    using (MemoryStream memoryStream = new MemoryStream(Encoding.Unicode.GetBytes(Encodedserialnos)))
                                    {
                                        DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(List<string>));
                                        sernolist = (List<string>)jsonSerializer.ReadObject(memoryStream);
                                    }

                                    // Deserialize serialno id list
                                    string Encodedserialnoids = entity.Attributes["inv_serialnumberids"].ToString();
                                    // inv_serialnumberids is read without a Contains check, so the
                                    // Target must carry it whenever an outward movement is sent.
                                    List<string> sernoidlist = new List<string>();
                                    using (MemoryStream memoryStream = new MemoryStream(Encoding.Unicode.GetBytes(Encodedserialnoids)))
                                    {
                                        DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(List<string>));
                                        sernoidlist = (List<string>)jsonSerializer.ReadObject(memoryStream);
                                    }

                                    Guid ProdId = ((EntityReference)entity.Attributes["inv_productid"]).Id;
                                    Guid suppId = ((EntityReference)entity.Attributes["inv_supplier"]).Id;
                                    Guid warId = ((EntityReference)entity.Attributes["inv_warehouse"]).Id;

                                    // The loop is driven by the id list, and sernolist[i] is
                                    // paired by position, so the serial list must be in the same
                                    // order and at least as long; ids [g1,g2] with serials
                                    // ["A1","A2"] give g1 the text A1, and a shorter serial list
                                    // throws an index error.
                                    if(sernoidlist != null)
                                    {
                                        if (sernoidlist.Count > 0)
                                        {
                                            for (int i = 0; i < sernoidlist.Count; i++)
                                            {
                                                // Each id entry must be a GUID string, otherwise the
                                                // Guid constructor throws a FormatException.
                                                Guid serid = new Guid(sernoidlist[i]);
                                                // Update Serial Numbers
                                                var serialno = service.Retrieve("inv_serialnumbers", serid, new Microsoft.Xrm.Sdk.Query.ColumnSet("inv_instock", "inv_isordercanceled", "inv_isorderfulfilled", "inv_stocktrackingid"));
                                                
                                                // Outward stock: the serial number leaves stock, its
                                                // order flags are cleared and it is repointed at the
                                                // stock tracking record that moved it out.
                                                serialno["inv_instock"] = false;
                                                serialno["inv_isordercanceled"] = false;
                                                serialno["inv_isorderfulfilled"] = false;
                                                serialno["inv_stocktrackingid"] = new EntityReference("sm_stocktracking", stocktrackingid);

                                                // The retrieved entity carries only the four
                                                // requested columns plus its id, so the update
                                                // writes just those fields.
                                                service.Update(serialno);


                                                // Create serialnumber tracking
                                                Entity snomodeltrack = new Entity("inv_serialnumbertracking");
                                                snomodeltrack["inv_warehouse"] = new EntityReference("inv_warehouse", warId);
                                                snomodeltrack["inv_supplier"] = new EntityReference("new_supplier", suppId);
                                                snomodeltrack["inv_stocktrackingid"] = new EntityReference("sm_stocktracking", stocktrackingid);
                                                snomodeltrack["inv_serialnumberid"] = new EntityReference("inv_serialnumbers", serid);
                                                // False marks this tracking entry as an outward
                                                // movement.
                                                snomodeltrack["inv_isinward"] = false;
                                                snomodeltrack["inv_productid"] = new EntityReference("product", ProdId);
                                                snomodeltrack["inv_serialnumber"] = sernolist[i];
                                                service.Create(snomodeltrack);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }// Inward & Outward Entry Exit condition



                    // Runs after, and independently of, the product configuration block above,
                    // driven by the PO invoice completed flag.
                    if (entity.Attributes.Contains("inv_isfrompoinvoicecompleted"))
                    {
                        if (entity.Attributes["inv_isfrompoinvoicecompleted"].ToString() == "True")
                        {
                            // Same gate as above: the direction flag and the serial list must both
                            // be in the Target.
                            if (entity.Attributes.Contains("inv_isinwardoroutward") && entity.Attributes.Contains("inv_serialnumberslist"))
                            {
                                // Only inward movements are handled in this block; any other
                                // direction value leaves it with no records written.
                                if (entity.Attributes["inv_isinwardoroutward"].ToString() == "True")
                                {
                                    try
                                    {
                                        // Serial Numbers Deserialize
                                        string Encodedserialnos = entity.Attributes["inv_serialnumberslist"].ToString();
                                        List<string> sernolist = new List<string>();
                                        using (MemoryStream memoryStream = new MemoryStream(Encoding.Unicode.GetBytes(Encodedserialnos)))
                                        {
                                            DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(List<string>));
                                            // Same parsing as the product configuration path: a
                                            // JSON array of serial strings, with a malformed value
                                            // caught below.
                                            sernolist = (List<string>)jsonSerializer.ReadObject(memoryStream);
                                        }



                                        // The three lookups are again required in the Target and
                                        // are shared by every record the loop creates.
                                        Guid ProdId = ((EntityReference)entity.Attributes["inv_productid"]).Id;
                                        Guid suppId = ((EntityReference)entity.Attributes["inv_supplier"]).Id;
                                        Guid warId = ((EntityReference)entity.Attributes["inv_warehouse"]).Id;

                                        // Null or empty lists create nothing and raise no error.
                                        if (sernolist != null)
                                        {
                                            if (sernolist.Count > 0)
                                            {
                                                for (int i = 0; i < sernolist.Count; i++)
                                                {
                                                    // Req Data for Serial numbers
                                                    Entity snomodel = new Entity("inv_serialnumbers");
                                                    // Fields match the product configuration path, so
                                                    // serial numbers look the same whichever flag
                                                    // produced them.
                                                    snomodel["inv_name"] = "SNO-" + sernolist[i];
                                                    snomodel["inv_serialnumber"] = sernolist[i];
                                                    snomodel["inv_instock"] = true;
                                                    snomodel["inv_isorderfulfilled"] = false;
                                                    snomodel["inv_isordercanceled"] = false;
                                                    snomodel["inv_islinked"] = false;
                                                    snomodel["inv_stocktrackingid"] = new EntityReference("sm_stocktracking", stocktrackingid);
                                                    snomodel["inv_productid"] = new EntityReference("product", ProdId);
                                                    snomodel["inv_supplier"] = new EntityReference("new_supplier", suppId);
                                                    snomodel["inv_warehouse"] = new EntityReference("inv_warehouse", warId);

                                                    // The new serial number's id is needed before its
                                                    // tracking record can link to it.
                                                    var snoid = service.Create(snomodel);

                                                    // Create serialnumber tracking
                                                    Entity snomodeltrack = new Entity("inv_serialnumbertracking");
                                                    snomodeltrack["inv_warehouse"] = new EntityReference("inv_warehouse", warId);
                                                    snomodeltrack["inv_supplier"] = new EntityReference("new_supplier", suppId);
                                                    snomodeltrack["inv_stocktrackingid"] = new EntityReference("sm_stocktracking", stocktrackingid);
                                                    snomodeltrack["inv_serialnumberid"] = new EntityReference("inv_serialnumbers", snoid);
                                                    // Recorded as an inward movement, the same as in the
                                                    // first block.
                                                    snomodeltrack["inv_isinward"] = true;
                                                    snomodeltrack["inv_productid"] = new EntityReference("product", ProdId);
                                                    snomodeltrack["inv_serialnumber"] = sernolist[i];
                                                    service.Create(snomodeltrack);
                                                }
                                            }
                                        }


                                    }
                                    catch (Exception ex)
                                    {
                                        // Wraps failures in this block the same way as the first
                                        // inward path, prefixing the message and keeping the inner
                                        // exception.
                                        throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                                    }
                                }
                            }
                        }
                    } // Purchase Order Invoice
                }
            }
        }
    }
}
