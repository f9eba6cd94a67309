/*
 * Records a quantity picked from one warehouse, with its name and supplier, as a data contract
 * under the same namespace as the serial lists.
 */
using System.Runtime.Serialization;

namespace Microsoft.Crm.Sdk.Samples
{
    [DataContract(Namespace = "http://www.media-vendor.example/mPlayer")]
    public class LinkWarehouseQty
    {
        [DataMember]
        public string WarehouseId { get; set; }

        [DataMember]
        public string WarehouseName { get; set; }

        /// <summary>
        /// A double, so fractional quantities are allowed, and no range is checked here.
        /// </summary>
        [DataMember]
        public double SelectedQty { get; set; }

        [DataMember]
        public string SupplierId { get; set; }
    }
}
