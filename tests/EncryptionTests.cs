/*
 * Checks StockPluginUpdate's string encryption: the ciphertext must differ from the input and
 * DecryptString must give the input back, while text that is not Base64 makes DecryptString throw
 * FormatException.
 */
using System;
using Microsoft.Crm.Sdk.Samples;
using Xunit;

namespace InventoryPlugins.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void DecryptString_gives_back_what_EncryptString_encrypted()
        {
            StockPluginUpdate plugin = new StockPluginUpdate();

            string cipherText = plugin.EncryptString("Stock 42 at warehouse A");

            // The round trip alone would also pass for a method that returns its input unchanged;
            // this assertion rules that out.
            Assert.NotEqual("Stock 42 at warehouse A", cipherText);
            Assert.Equal("Stock 42 at warehouse A", plugin.DecryptString(cipherText));
        }

        [Fact]
        public void DecryptString_of_text_that_is_not_Base64_throws_FormatException()
        {
            Assert.Throws<FormatException>(() => new StockPluginUpdate().DecryptString("not base64!"));
        }
    }
}
