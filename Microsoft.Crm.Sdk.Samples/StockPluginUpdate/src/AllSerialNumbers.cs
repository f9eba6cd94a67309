/*
 * Holds serial numbers, their ids and warehouse ids as three string lists, serialized as a data
 * contract under a fixed XML namespace.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Microsoft.Crm.Sdk.Samples
{
    [DataContract(Namespace = "http://www.media-vendor.example/mPlayer")]
    public class AllSerialNumbers
    {
        /// <summary>
        /// Nothing here ties the three lists together by index or length.
        /// </summary>
        [DataMember]
        public List<string> SNO { get; set; }

        [DataMember]
        public List<string> SNOId { get; set; }

        [DataMember]
        public List<string> WarehouseId { get; set; }
    }
}
