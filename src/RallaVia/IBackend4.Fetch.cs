namespace RallaVia
{
    using System.Collections.Generic;

    /// <summary>
    /// The cloud calls (Backend.V4) and the models of registration, tasks, uploads, SRP
    /// reports and MQTT notifications.
    /// </summary>
    public partial interface IBackend4
    {
        /// <summary>
        /// Overloads are chosen by the static type of the query, so every query type maps to
        /// exactly one call.
        /// </summary>
        Task<ApiOperatorDeviceWhereToGoReply> Fetch(IContext o, ApiOperatorDeviceWhereToGoQuery query);
        Task<ApiOperatorDeviceOkReply> Fetch(IContext o, ApiOperatorDeviceOkQuery query);
        Task<ApiLicenseGeneratorReply> Fetch(IContext o, ApiLicenseGeneratorQuery query);
        Task<ApiV3EdgeRegistration> Fetch(IContext o, ApiV3EdgeRegisterQueryCert query);
        Task<ApiV3EdgeDevReply> Fetch(IContext o, ApiV3EdgeDevQuery query);
        Task<ApiV3EdgeDevSrpReply> Fetch(IContext o, ApiV3EdgeDevSrpQuery query);
        Task<ApiV3EdgeDevTaskReply> Fetch(IContext o, ApiV3EdgeDevTaskQuery query);
        Task<ApiV3EdgeDevUploadReply> Fetch(IContext o, ApiV3EdgeDevUploadQuery query);

        /// <summary>
        /// The device's registration: its id and access code, and the MQTT broker it talks to.
        /// </summary>
        public record ApiV3EdgeRegistration
        {
            /// <summary>
            /// Zero when the JSON omits id, which is also what the broker constructor sets when
            /// there is no previous registration.
            /// </summary>
            public ulong id { get; init; }
            public string access_code { get; init; } = string.Empty;
            public string? mqtt_host { get; init; }
            /// <summary>
            /// 1883 is the plain MQTT port. It applies only when the JSON omits mqtt_port. The
            /// broker constructor always takes conf.port.
            /// </summary>
            public ushort mqtt_port { get; init; } = 1883;
            public string? mqtt_username { get; init; }
            public string? mqtt_password { get; init; }
            /// <summary>
            /// Used as {root} in the topics {root}/dev and {root}/dev/{id}.
            /// </summary>
            public string mqtt_topic_root { get; init; } = "scms";
            public bool mqtt_secure { get; init; }

            public ApiV3EdgeRegistration()
            {
            }

            /// <summary>
            /// Keeps id and access code of prev (if any) and takes the broker from conf.
            /// </summary>
            public ApiV3EdgeRegistration(ApiV3EdgeRegistration? prev, ApiV3EdgeDevBroker conf)
            {
                // With no prev, the id is 0 and the access code is empty. The device keeps its
                // identity across a broker change only when prev is given.
                id = prev?.id ?? 0;
                access_code = prev?.access_code ?? string.Empty;
                // Every broker field is copied from conf, nulls included, so nothing from prev's
                // broker survives.
                mqtt_host = conf.host;
                mqtt_port = conf.port;
                mqtt_username = conf.username;
                mqtt_password = conf.password;
                mqtt_topic_root = conf.topic_root;
                mqtt_secure = conf.secure;
            }
        }

        /// <summary>
        /// /api/v3/edge/register
        /// </summary>
        public record ApiV3EdgeRegisterQueryCert
        {
            public string name { get; init; } = string.Empty;
            public string display_name { get; init; } = string.Empty;
            public int dev_type_id { get; init; }
            public int os_type_id { get; init; }
            public string? app_flavor { get; init; }
        }
        public record ApiV3EdgeRegisterQuery
        {
            public string name { get; init; } = string.Empty;
            public string data { get; init; } = string.Empty;
        }
        /// <summary>
        /// Inherits every registration field with its default. mqtt_conf is extra and may be
        /// absent.
        /// </summary>
        public record ApiV3EdgeRegisterReply : ApiV3EdgeRegistration
        {
            public ApiV3EdgeDevBroker? mqtt_conf { get; init; }
        }

        /// <summary>
        /// Where and as whom the device calls the CMS.
        /// </summary>
        public record ApiV3EdgeConnection(Uri Url)
        {
            /// <summary>
            /// Empty by default, not null, so callers can't tell an unset code from an empty one.
            /// </summary>
            public string access_code { get; init; } = string.Empty;
            public string device_id { get; init; } = string.Empty;
            public string device_name { get; init; } = string.Empty;
        }

        /// <summary>
        /// /api/v3/edge/devtask/{task_id}
        /// </summary>
        public record ApiV3EdgeDevTaskQuery
        {
            public ulong task_id { get; init; }
            public int status_id { get; init; }
            /// <summary>
            /// Both counts are optional and set independently of status_id.
            /// </summary>
            public ulong? total_count { get; init; }
            public ulong? downloaded_count { get; init; }
            public string? note { get; init; }
        }
        public record ApiV3EdgeDevTaskReply
        {
        }

        /// <summary>
        /// /api/v3/edge/dev/{id}/upload
        /// </summary>
        public record ApiV3EdgeDevUploadQuery(Stream Content)
        {
            /// <summary>
            /// Used as the content type when the caller sets none.
            /// </summary>
            public string type { get; init; } = "application/octet-stream";
            public string filename { get; init; } = string.Empty;
        }
        public record ApiV3EdgeDevUploadReply
        {
        }

        /// <summary>
        /// /api/v3/edge/dev/{id}/srp/{srp_name}
        /// </summary>
        public record ApiV3EdgeDevSrpQuery(string srp_name)
        {
            /// <summary>
            /// The link fields (status_id, update_time, note) and the detection fields
            /// (detection_*) are separate, and any of them may be null.
            /// </summary>
            public int? status_id { get; init; }
            public string? update_time { get; init; }
            public string? note { get; init; }
            public int? detection_status_id { get; init; }
            public string? detection_update_time { get; init; }
            public string? detection_note { get; init; }
            public IEnumerable<ApiV3EdgeDevSrpChannel>? channels { get; init; }
        }
        public record ApiV3EdgeDevSrpReply
        {
        }
        public record ApiV3EdgeDevSrpChannel
        {
            public string id { get; init; } = string.Empty;
            public string name { get; init; } = string.Empty;
            public IEnumerable<ApiV3EdgeDevSrpChannelArea>? areas { get; init; }
        }
        public record ApiV3EdgeDevSrpChannelArea
        {
            public string id { get; init; } = string.Empty;
            public string name { get; init; } = string.Empty;
            public string type { get; init; } = string.Empty;
            public IEnumerable<ApiV3EdgeDevSrpChannelAreaGroup>? groups { get; init; }
        }
        public record ApiV3EdgeDevSrpChannelAreaGroup
        {
            public string id { get; init; } = string.Empty;
            public string name { get; init; } = string.Empty;
            public string type { get; init; } = string.Empty;
        }
        /// <summary>
        /// SRP names, as the srps keys of the heartbeat reply.
        /// </summary>
        public static class ApiV3EdgeDevSrpName
        {
            /// <summary>
            /// Lowercase, to match the srps keys of the heartbeat reply exactly.
            /// </summary>
            public const string Facematch = "facematch";
            public const string ObjectVA = "objectva";
            public const string PeopleCount = "peoplecount";
        }
        /// <summary>
        /// Link and detection states, with the status codes of the task reports.
        /// </summary>
        public static class ApiV3EdgeDevSrpState
        {
            /// <summary>
            /// The detection codes reuse the link values 1000 and 1001. A code alone does not say
            /// which kind it is; the field it sits in (status_id or detection_status_id) does.
            /// </summary>
            public const int Connected = 1000;
            public const int Failed = 1001;
            public const int Connecting = 1005;
            public const int DetectionSuccessful = 1000;
            public const int DetectionFailed = 1001;
        }
        public static class ApiV3EdgeDevSrpError
        {
            /// <summary>
            /// The same number as HTTP 503, passed as the code to Note.
            /// </summary>
            public const int ConnectException = 503;

            /// <summary>
            /// The note as the task reports write it: {"reason":…,"code":…}.
            /// </summary>
            public static string Note(int code, string reason) => JSON.Into(new { reason, code }, JSON.TEXT);
        }

        public record ApiV3EdgeDevAttributeFacematch
        {
            public string? host { get; init; }
            public ushort? port { get; init; }
            public string? username { get; init; }
            public string? password { get; init; }
            public bool? secure { get; init; }
            /// <summary>
            /// Separate from port, so the WebSocket port can differ from the HTTP one.
            /// </summary>
            public ushort? ws_port { get; init; }
        }
        /// <summary>
        /// The object-VA server is reached as the face-match one is.
        /// </summary>
        public record ApiV3EdgeDevAttributeObjectVA : ApiV3EdgeDevAttributeFacematch
        {
        }

        /// <summary>
        /// What the CMS publishes to {root}/dev/{id} and {root}/dev.
        /// </summary>
        public record ApiV3MQTTNotify
        {
            /// <summary>
            /// Each part is optional, and a message may carry any combination of them, or none.
            /// </summary>
            public ApiV3EdgeDevReply? dev { get; init; }
            public ApiV3MQTTDevTask? devtask { get; init; }
            public IEnumerable<ApiV3MQTTDevCommand>? dev_command_list { get; init; }
        }
        public record ApiV3MQTTDevTask
        {
            public ulong id { get; init; }
            public int task_type_id { get; init; }
            public string url { get; init; } = string.Empty;
        }
        public record ApiV3MQTTDevCommand
        {
            /// <summary>
            /// Each constant equals its own name, so name is compared against the command text
            /// exactly as sent.
            /// </summary>
            public const string SendHeartbeat = nameof(SendHeartbeat);
            public const string SendStatus = nameof(SendStatus);
            public const string UploadLog = nameof(UploadLog);
            public const string UploadSmallScreenshot = nameof(UploadSmallScreenshot);
            public const string UploadScreenshot = nameof(UploadScreenshot);
            public const string MonitorOff = nameof(MonitorOff);
            public const string MonitorOn = nameof(MonitorOn);
            public const string PowerOff = nameof(PowerOff);
            public const string Reboot = nameof(Reboot);
            public const string SyncConfig = nameof(SyncConfig);
            public const string ClearSchedule = nameof(ClearSchedule);
            public const string DetectSRPs = nameof(DetectSRPs);
            public const string ClearBrowserCache = nameof(ClearBrowserCache);
            public const string RestartWebviewGraphicProcess = nameof(RestartWebviewGraphicProcess);

            /// <summary>
            /// Empty by default, which matches none of the constants above.
            /// </summary>
            public string name { get; init; } = string.Empty;
            public string? log_date { get; init; }
            /// <summary>
            /// Read with the DetectSRPs command, and may be null on any command.
            /// </summary>
            public ApiV3EdgeDevSrpConf? detect_srps { get; init; }
        }

        /// <summary>
        /// /api/v5/eis/info
        /// </summary>
        public record ApiV5eisInfoQuery
        {
            public string device_id { get; init; } = string.Empty;
        }
        public partial record ApiV5eisInfoReply
        {
            public int? status { get; init; }
            public string? error_code { get; init; }
            public string? error_message { get; init; }
        }
        public record ApiV5eisUpdateLicenseContent
        {
        }
        public record Destination
        {
        }
        public record Extension
        {
        }
    }
}
