/*
 * Declares the query and reply records for several backend endpoints: device info and update,
 * license generation, and the operator device "ok" and "wheretogo" calls. The records only hold
 * data. Query strings default to empty and nested objects to new instances, so they never start
 * null. Reply members are mostly nullable, so a value that was never set stays null instead of
 * taking a default.
 */
using System;


namespace RallaVia
{
    /// <summary>
    /// サーバー:v3.x
    /// </summary>
    public partial interface IBackend4
    {
        /// <summary>
        /// /api/v5/eis/info
        /// </summary>
        public partial record ApiV5eisInfoReply
        {
        }


        /// <summary>
        /// /api/v5/eis/update
        /// </summary>
        public record ApiV5eisUpdateQuery
        {
            public String registerkey { get; init; } = String.Empty;
            public String store_id { get; init; } = String.Empty;
            public String device_id { get; init; } = String.Empty;
            /// <summary>
            /// Defaults to a fresh instance, so reading license_content on a new query never yields
            /// null.
            /// </summary>
            public ApiV5eisUpdateLicenseContent license_content { get; init; } = new();
        }
        public record ApiV5eisUpdateReply
        {
            /// <summary>
            /// Unlike the nullable status in the operator replies, this is a plain Int32, so an
            /// unset status reads as 0 rather than null.
            /// </summary>
            public Int32     status { get; init; }
            public String?   error_code { get; init; }
            public String?   error_message { get; init; }
            public String?   deviceid { get; init; }
        }


        /// <summary>
        /// /api/license/generator
        /// </summary>
        public record ApiLicenseGeneratorQuery
        {
            /// <summary>
            /// These use set rather than init, so a generator query can be changed after
            /// construction, unlike the update query.
            /// </summary>
            public String   serialnumber { get; set; } = String.Empty;
            public String   product { get; set; } = String.Empty;
            public String   credential { get; set; } = String.Empty;
            public String   name { get; set; } = String.Empty;
        }
        /// <summary>
        /// /api/license/generator
        /// </summary>
        public record ApiLicenseGeneratorReply
        {
            /// <summary>
            /// A public field rather than a property, starting as an empty array so it is not null
            /// unless assigned null.
            /// </summary>
            public Byte[]        payload = Array.Empty<Byte>(); // base64decode いらない 
            public String?       description { get; set; }
            public Int32?        result { get; set; }
        }


        /// <summary>
        /// /api/operator/device/ok
        /// </summary>
        public record ApiOperatorDeviceOkQuery
        {
        }
        public record ApiOperatorDeviceOkReply
        {
            /// <summary>
            /// Nullable, so a reply with no status stays distinguishable from a status of 0.
            /// </summary>
            public Int32?               status { get; init; }
            public String?               error_code { get; init; }
            public String?               error_message { get; init; }
        }
        /// <summary>
        /// /api/operator/device/wheretogo
        /// </summary>
        public record ApiOperatorDeviceWhereToGoQuery
        {
        }
        public partial record ApiOperatorDeviceWhereToGoReply
        {
            public Int32?                                  status { get; init; }
            public String?                                 error_code { get; init; }
            public String?                                 error_message { get; init; }
            /// <summary>
            /// Every member here is nullable and has no default, so each one stays null when it is
            /// not set.
            /// </summary>
            public String?                                 access_key { get; init; }
            public String?                                 host { get; init; }

            public String?                                 api_host { get; init; }        // hb_dest/api_host の代わりに使っているもの
            public String?                                 acc_id { get; init; }
            public String?                                 device_id { get; init; }       // md_dest/deviceid
            public String?                                 rk { get; init; }

            public String?                                 srp_api_host { get; init; }
            public String?                                 srp_api_path { get; init; }

            /// <summary>
            /// Both destinations are optional, and either one may be null independently of the flat
            /// host and device fields above.
            /// </summary>
            public Destination?                            md_dest { get; init; }
            public Destination?                            hb_dest { get; init; }

            public Extension?                              extension { get; init; }
        }
    }
}
