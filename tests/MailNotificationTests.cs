/*
 * Checks the mail plug-in for stock movements. On a Create, a movement whose transfer type code is
 * in the configuration's comma-separated reasons should make one email, marked sent, to the
 * configured users. Another code, an Update message or an empty reasons column should make none.
 * The constructor's configuration is shared by every case, and each case adds its own type,
 * product and movement through Movement.
 */
using System;
using System.Linq;
using Microsoft.Crm.Sdk.Samples;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace InventoryPlugins.Tests
{
    public class MailNotificationTests : PluginTest
    {
        private readonly Guid buyer;
        private readonly Guid manager;

        public MailNotificationTests()
        {
            buyer = Add("systemuser", ("fullname", "Dana Buyer"));
            manager = Add("systemuser", ("fullname", "Sam Manager"));
            // Both reasons and user ids are comma-separated lists; the ids are the two users
            // above, so recipients are expected in that order.
            Add("inv_pluginconfiguration", ("inv_ismailenabled", true), ("inv_reasons", "code-order,code-adjust"), ("inv_userids", buyer + "," + manager));
        }

        private Guid Movement(string code)
        {
            Guid typeId = Add("sm_transfertype", ("sm_code", code), ("sm_inwardoroutward", "Inward"));
            Guid productId = Add("product", ("name", "Desk lamp"), ("new_stock", 14m), ("sm_totalinward", 20m), ("sm_totaloutward", 6m));
            // The reference's Name, not the type's code, is what the body is expected to quote as
            // the reason, while the code decides whether any mail is sent.
            return Add("sm_stocktracking",
                ("sm_typecode", new EntityReference("sm_transfertype", typeId) { Name = "Stock adjustment" }),
                ("inv_productid", Ref("product", productId)), ("sm_quantity", 4m), ("inv_serialnumberslist", "[\"S1\",\"S2\"]"));
        }

        private void Notify(string message, Guid movementId)
        {
            // The target holds only the id, so the plug-in has to read the movement from the
            // store; the id is also placed in OutputParameters as the created record's id.
            Run(new MailNotification(), new Entity("sm_stocktracking", movementId), message, movementId);
        }

        [Fact]
        public void A_movement_whose_code_is_a_configured_reason_mails_the_configured_users()
        {
            Guid movementId = Movement("code-adjust");

            Notify("Create", movementId);

            Entity email = Assert.Single(All("email"));
            Assert.Equal(3, ((OptionSetValue)email["statuscode"]).Value);
            Assert.Equal(new[] { buyer, manager }, Recipients(email).Select(r => r.Id));
            string body = (string)email["description"];
            Assert.Contains("Desk lamp", body);
            Assert.Contains("S1,S2", body);
            Assert.Contains("<b>Reason:</b> Stock adjustment", body);
            // The trailing "<" requires the quantity to be printed exactly as 4 right before the
            // next tag, so a form such as 4.00 would fail.
            Assert.Contains("<b>Inward Quantity:</b> 4<", body);
        }

        [Theory]
        [InlineData("Create", "code-transfer")]
        [InlineData("Update", "code-adjust")]
        public void A_code_outside_the_reasons_or_a_message_other_than_Create_mails_nobody(string message, string code)
        {
            Notify(message, Movement(code));

            Assert.Empty(All("email"));
        }

        [Fact]
        public void Mail_enabled_with_no_reasons_mails_nobody()
        {
            Entity configuration = All("inv_pluginconfiguration").Single();
            Service.Update(new Entity("inv_pluginconfiguration", configuration.Id) { ["inv_reasons"] = null });

            Notify("Create", Movement("code-adjust"));

            Assert.Empty(All("email"));
        }
    }
}
