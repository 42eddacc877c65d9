using System;
using System.Text.Json.Serialization;

namespace RallaVia
{
    public partial interface IBackend4
    {
        /// <summary>
        /// Represents a current playing standalone device's program information.
        /// </summary>
        public partial record ApiV3EdgeDevCurrentPlaying
        {
            /// <summary>
            /// The status of the scheduled program. Possible values: 0 = Stopped; 1 = Starting; 2 = Started; 3 = Ending; 4 = Ended.
            /// </summary>
            [JsonInclude, JsonPropertyName("skd_status_id"), JsonPropertyOrder(1)]
            public int? skd_status_id { get; init; }
            /// <summary>
            /// Unique ID to reference the schedule.
            /// </summary>
            [JsonInclude, JsonPropertyName("skd_id"), JsonPropertyOrder(2)]
            public ulong? skd_id { get; init; }
            /// <summary>
            /// Unique ID to reference the program 3 content.
            /// </summary>
            [JsonInclude, JsonPropertyName("prog3_id"), JsonPropertyOrder(3)]
            public ulong? prog3_id { get; init; }
            /// <summary>
            /// Unique ID to reference the program 2 content.
            /// </summary>
            [JsonInclude, JsonPropertyName("prog2_id"), JsonPropertyOrder(4)]
            public ulong? prog2_id { get; init; }
            /// <summary>
            /// Unique ID to reference the program 1 content.
            /// </summary>
            [JsonInclude, JsonPropertyName("prog1_id"), JsonPropertyOrder(5)]
            public ulong? prog1_id { get; init; }
        }

        /// <summary>
        /// Represents an organization's limited properties for an edge device.
        /// </summary>
        public record ApiV3EdgeDevOrganization
        {
            /// <summary>
            /// Creates an empty organization.
            /// </summary>
            public ApiV3EdgeDevOrganization()
            {
            }
            /// <summary>
            /// Unique ID to reference the organization.
            /// </summary>
            [JsonInclude, JsonPropertyName("id"), JsonPropertyOrder(0)]
            public ulong id { get; init; }
            /// <summary>
            /// Organization's updated longitude coordinate for weather: 
            /// </summary>
            [JsonInclude, JsonPropertyName("longitude"), JsonPropertyOrder(1)]
            public double? longitude { get; init; }
            /// <summary>
            /// Organization's updated latitude coordinate for weather.
            /// </summary>
            [JsonInclude, JsonPropertyName("latitude"), JsonPropertyOrder(2)]
            public double? latitude { get; init; }
            /// <summary>
            /// Organization's updated postal address.
            /// </summary>
            [JsonInclude, JsonPropertyName("postal_address"), JsonPropertyOrder(3)]
            public string? postal_address { get; init; }
            /// <summary>
            /// Organization's updated weather address.
            /// </summary>
            [JsonInclude, JsonPropertyName("weather_address"), JsonPropertyOrder(4)]
            public string? weather_address { get; init; }
            /// <summary>
            /// Organization's updated name.
            /// </summary>
            [JsonInclude, JsonPropertyName("name"), JsonPropertyOrder(5)]
            public string? name { get; init; }
            /// <summary>
            /// Organization's updated display name.
            /// </summary>
            [JsonInclude, JsonPropertyName("display_name"), JsonPropertyOrder(6)]
            public string? display_name { get; init; }
            /// <summary>
            /// Organization's updated time zone offset.
            /// </summary>
            [JsonInclude, JsonPropertyName("time_offset"), JsonPropertyOrder(7)]
            public float? time_offset { get; init; }
            /// <summary>
            /// Creates a copy of another organization.
            /// </summary>
            public ApiV3EdgeDevOrganization(ApiV3EdgeDevOrganization prop)
            {
                // This constructor replaces the copy constructor the record would otherwise get,
                // so both `new ApiV3EdgeDevOrganization(other)` and `with` expressions go through
                // it. Any property added to this record must also be assigned here, or copies will
                // silently come out with that property at its default value.
                id = prop.id;
                // Each coordinate is copied on its own, and a null is kept as null. A copy
                // therefore carries exactly the coordinate pair of its source, even when only one
                // of the two is set.
                longitude = prop.longitude;
                latitude = prop.latitude;
                // Strings are copied by reference. Because strings are immutable, the copy and the
                // source still cannot diverge through these fields.
                postal_address = prop.postal_address;
                weather_address = prop.weather_address;
                name = prop.name;
                display_name = prop.display_name;
                // A null offset stays null rather than becoming 0. This keeps "not set" distinct
                // from a real offset of 0.
                time_offset = prop.time_offset;
            }
        }
        /// <summary>
        /// Represents a displayer/media player's limited properties for an edge device.
        /// </summary>
        public record ApiV3EdgeDevProperty
        {
            /// <summary>
            /// Creates an empty displayer property set.
            /// </summary>
            public ApiV3EdgeDevProperty()
            {
            }
            /// <summary>
            /// Unique ID to reference the displayer.
            /// </summary>
            [JsonInclude, JsonPropertyName("id"), JsonPropertyOrder(0)]
            public ulong? id { get; init; }
            /// <summary>
            /// Displayer's/media player's updated name.
            /// </summary>
            [JsonInclude, JsonPropertyName("name"), JsonPropertyOrder(1)]
            public string? name { get; init; }
            /// <summary>
            /// Displayer's/media player's updated display name.
            /// </summary>
            [JsonInclude, JsonPropertyName("display_name"), JsonPropertyOrder(2)]
            public string? display_name { get; init; }
            /// <summary>
            /// Displayer's/media player's updated status. Possible values: 0 = Closed; 1 = Activated; 2 = Provisioning; 3 = Deactivated; 5 = Out Of Warranty.
            /// </summary>
            [JsonInclude, JsonPropertyName("status_id"), JsonPropertyOrder(3)]
            public int? status_id { get; init; }
            /// <summary>
            /// Displayer's/media player's updated type. Possible values: 0 = Unknown; 1 = Consumer; 2 = Commercial; 3 = Web View.
            /// </summary>
            [JsonInclude, JsonPropertyName("dev_type_id"), JsonPropertyOrder(4)]
            public int? dev_type_id { get; init; }
            /// <summary>
            /// Displayer's/media player's updated interaction code.
            /// </summary>
            [JsonInclude, JsonPropertyName("interaction_code"), JsonPropertyOrder(5)]
            public string? interaction_code { get; init; }
            /// <summary>
            /// Displayer's/media player's updated offline detection grace period (in seconds).
            /// </summary>
            [JsonInclude, JsonPropertyName("offline_grace_period"), JsonPropertyOrder(6)]
            public uint? offline_grace_period { get; init; }
            /// <summary>
            /// Creates a copy of another displayer property set.
            /// </summary>
            public ApiV3EdgeDevProperty(ApiV3EdgeDevProperty prop)
            {
                // This constructor replaces the record's own copy constructor, so `with`
                // expressions on this type also run it. A property added to the record but not
                // assigned here will come out as null in every copy. Unlike the organization's id,
                // this id is nullable, so a copy of an empty property set keeps id as null instead
                // of 0.
                id = prop.id;
                name = prop.name;
                display_name = prop.display_name;
                // Status and type are copied as raw integers with no check against the documented
                // values. A source holding an unlisted code, such as status 4, passes through
                // unchanged.
                status_id = prop.status_id;
                dev_type_id = prop.dev_type_id;
                interaction_code = prop.interaction_code;
                // A null grace period stays null, and 0 stays 0. Code reading a copy can therefore
                // still tell "not provided" apart from "no grace period".
                offline_grace_period = prop.offline_grace_period;
            }
        }
        /// <summary>
        /// Represents an edge device's MQTT connection broker for command and control.
        /// Only used in paired mode.
        /// </summary>
        public record ApiV3EdgeDevBroker
        {
            /// <summary>
            /// Broker host. It is either an IP address or a hostname.
            /// </summary>
            [JsonInclude, JsonPropertyName("host"), JsonPropertyOrder(0)]
            public string? host { get; init; }
            /// <summary>
            /// Broker port. Default is 1883. 
            /// </summary>
            [JsonInclude, JsonPropertyName("port"), JsonPropertyOrder(1), JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
            public ushort port { get; init; } = 1883;
            /// <summary>
            /// If secure is true, you must use MQTT secure port instead. Default is port 8883.
            /// </summary>
            [JsonInclude, JsonPropertyName("secure"), JsonPropertyOrder(2)]
            public bool secure { get; init; } = false;
            /// <summary>
            /// Client username (if any). 
            /// </summary>
            [JsonInclude, JsonPropertyName("username"), JsonPropertyOrder(3)]
            public string? username { get; init; }
            /// <summary>
            /// Client password (if any).
            /// </summary>
            [JsonInclude, JsonPropertyName("password"), JsonPropertyOrder(4)]
            public string? password { get; init; }
            /// <summary>
            /// MQTT Topic root for control of this device. Topics runs like:
            /// scms/1/organizations/1/displayers/1 etc.
            /// </summary>
            [JsonInclude, JsonPropertyName("topic_root"), JsonPropertyOrder(5)]
            public string topic_root { get; init; } = "scms";
        }

        /// <summary>
        /// Represents edge device's cloud license subscription and properties of its overall device type.
        /// Client can cache these data and during boot up or license check it can query it locally.
        /// </summary>
        public record ApiV3EdgeDevEdgeLicenseProperties
        {
            /// <summary>
            /// The valid_to time of the license subscription. If it is in the past, client treats the subscription as outdated and take action accordingly.
            /// </summary>
            [JsonInclude, JsonPropertyName("ValidToTime"), JsonPropertyOrder(0)]
            public string? ValidToTime { get; init; }
            /// <summary>
            /// This SCMS product name.
            /// </summary>
            [JsonInclude, JsonPropertyName("Product"), JsonPropertyOrder(1)]
            public string? Product { get; init; }
            /// <summary>
            /// The license type indication: Production, Development, or Both.
            /// </summary>
            [JsonInclude, JsonPropertyName("Type"), JsonPropertyOrder(2)]
            public string? Type { get; init; }
            /// <summary>
            /// A general error message.
            /// </summary>
            [JsonInclude, JsonPropertyName("ErrMsg"), JsonPropertyOrder(3)]
            public string? ErrMsg { get; init; }
            /// <summary>
            /// Optional message when you need to convey to users.
            /// </summary>
            [JsonInclude, JsonIgnore, JsonPropertyName("Issuer"), JsonPropertyOrder(4)]
            public string? Issuer { get; init; }
        }
        /// <summary>
        /// Represents an edge device's license subscription and the current status of its activation key or warranty ID.
        /// Client can cache this data so during boot up or license check, it can query it locally.
        /// </summary>
        public record ApiV3EdgeDevEdgeLicense
        {
            /// <summary>
            /// The status of the license. Possible value: -1 = Invalid key; 0 = Key has been closed.; 1 = Key has been activated; 2 = Key is used to provision a new activation key. 3 = Key is inactive.
            /// </summary>
            [JsonInclude, JsonPropertyName("status_id"), JsonPropertyOrder(0)]
            public int? status_id { get; init; }
            /// <summary>
            /// The image type description and validity.
            /// </summary>
            [JsonInclude, JsonPropertyName("props"), JsonPropertyOrder(1)]
            public ApiV3EdgeDevEdgeLicenseProperties? props { get; init; }
        }
    }
}
