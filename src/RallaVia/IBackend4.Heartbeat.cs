/*
 * Nested records for the data an edge device and the backend exchange: a query of device status,
 * hardware, app and OS details, and a reply with broker, configuration, organization, per-module
 * and management data. Property names are snake_case, so with default System.Text.Json naming
 * their JSON keys are spelled the same way.
 */
namespace RallaVia
{
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;

    public partial interface IBackend4
    {
        /// <summary>
        /// Every value-type property is nullable and every reference property may stay unset, so a
        /// query can carry only some fields; null means the field was not given.
        /// </summary>
        public record ApiV3EdgeDevQuery
        {
            public int? status_id { get; init; }
            public string abnormal_note { get; init; }
            public IEnumerable<int> monitor_status_id_list { get; init; }
            public ApiV3EdgeDevCurrentPlaying playing_status { get; init; }
            public long? storage_total { get; init; }
            public long? storage_usage { get; init; }
            public ulong? memory_total { get; init; }
            public int? sub_status_id { get; init; }
            public IEnumerable<string> mac_list { get; init; }
            public IEnumerable<string> ip_list { get; init; }
            public string app_name { get; init; }
            public int? app_version_code { get; init; }
            public string app_version_name { get; init; }
            public string app_flavor { get; init; }
            public string app_update_time { get; init; }
            /// <summary>
            /// Typed as object, so any JSON shape or CLR value fits here, as it also does in
            /// os_time_offset.
            /// </summary>
            public object app_extension { get; init; }
            public string manufacturer { get; init; }
            public string brand { get; init; }
            public string model { get; init; }
            public string board { get; init; }
            public string product { get; init; }
            public string bios { get; init; }
            public IEnumerable<string> cpu_list { get; init; }
            public IEnumerable<string> gpu_list { get; init; }
            public string os { get; init; }
            public string os_build { get; init; }
            public object os_time_offset { get; init; }
            public string boot_time { get; init; }
            public ApiV3EdgeDevEdgeLicense edge_lic { get; init; }
        }

        public record ApiV3EdgeDevReply : ApiV3EdgeDevProperty
        {
            public ApiV3EdgeDevBroker mqtt_conf { get; init; }
            public ApiV3EdgeDevAttributeReply conf { get; init; }
            public ApiV3EdgeDevOrganization org { get; init; }
            public ApiV3EdgeDevSrpConf srps { get; init; }
            public ApiV3EdgeDevManagement sv { get; init; }

            /// <summary>
            /// Declaring a copy constructor removes the implicit parameterless one; this keeps
            /// object-initializer construction compiling.
            /// </summary>
            public ApiV3EdgeDevReply()
            {
            }

            /// <summary>
            /// A with expression and every other record copy run this user-declared copy
            /// constructor, so a property added to this record that is not assigned here is lost
            /// from copies. References are assigned, not cloned, so a copy shares its nested
            /// objects.
            /// </summary>
            public ApiV3EdgeDevReply(ApiV3EdgeDevReply prop) : base(prop)
            {
                mqtt_conf = prop.mqtt_conf;
                conf = prop.conf;
                org = prop.org;
                srps = prop.srps;
                sv = prop.sv;
            }
        }

        /// <summary>
        /// Kept as a string; nothing here parses it.
        /// </summary>
        public record ApiV3EdgeDevManagement
        {
            public string bi_expiration_time { get; init; }
        }

        public partial record ApiV3EdgeDevSrpConf
        {
            public ApiV3EdgeDevAttributeFacematch facematch { get; init; }
            public ApiV3EdgeDevAttributeObjectVA objectva { get; init; }
            public ApiV3EdgeDevAttributePeopleCount peoplecount { get; init; }
            public ApiV3EdgeDevAttributePeopleVision peoplecapacity { get; init; }
            public ApiV3EdgeDevAttributeBusinessIntelligence bi { get; init; }
        }
    }
}
