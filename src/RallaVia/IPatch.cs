/*
 * Declares the patch contract: validate a script or single job, fetch a PatchScript for a backend
 * job, download, extract, schedule, reboot, and finalize. Report overloads take the job plus
 * either an exception kind or the JobStep reached. JobStep lists those stages as Fetch, Download,
 * Extract, Schedule, Reboot, Finalize. PatchScript groups PatchJob entries, each describing one
 * package file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using IO = System.IO;
namespace RallaVia;

public interface IPatch
{
    Task Validate(IContext o, PatchScript patch);
    Task Validate(IContext o, PatchJob ota);

    Task Report(IContext o, IBackend.Job job, OperationCanceledException ex);
    Task Report(IContext o, IBackend.Job job, OperationFailed ex);
    Task Report(IContext o, IBackend.Job job, Exception ex);
    Task Report(IContext o, IBackend.Job job, JobStep step);

    Task Launch(IContext o, IBackend.Job job, PatchScript patch);
    Task Launch(IContext o, IBackend.Job job);

    Task<PatchScript> Fetch(IContext o, IBackend.Job job);
    Task<IO.FileInfo> Download(IContext o, PatchJob ota);

    /// <summary>
    /// The Extract overloads chain by type: a zip yields a directory, a directory yields a manifest
    /// XDocument, and the directory plus that manifest yield a file. The PatchJob overload yields a
    /// file directly.
    /// </summary>
    Task<IO.FileInfo> Extract(IContext o, IO.DirectoryInfo dir, XDocument manifest);
    Task<XDocument> Extract(IContext o, IO.DirectoryInfo dir);
    Task<IO.DirectoryInfo> Extract(IContext o, IO.FileInfo zip);
    Task<IO.FileInfo> Extract(IContext o, PatchJob ota);

    /// <summary>
    /// This is the only Schedule overload that returns a value, an int, and it takes an xml string
    /// with the job.
    /// </summary>
    Task<int> Schedule(IContext o, PatchJob ota, string xml);
    Task Schedule(IContext o, PatchJob ota);
    Task Schedule(IContext o, PatchScript patch);

    Task Reboot(IContext o);
    Task<bool> Rebooted(IContext o);

    Task Finalize(IContext o, IEnumerable<PatchJob> list);
    Task Finalize(IContext o, PatchScript ota);
    Task Finalize(IContext o, PatchJob ota);

    public class PatchJob
    {
        public string package_name { get; init; } = string.Empty;
        public uint version_code { get; init; }
        public string version_name { get; init; } = string.Empty;
        public string flavor { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to an empty sequence rather than null, so enumerating it on a job built without
        /// dependencies is fine.
        /// </summary>
        public IEnumerable<object> dependency_list { get; init; } = Enumerable.Empty<object>();
        public ulong file_size { get; init; }
        public string url { get; init; } = string.Empty;
        /// <summary>
        /// Unlike the init-only fields, these two have setters, so they can be filled in after the
        /// PatchJob is created.
        /// </summary>
        public string? file_location { get; set; }
        public string? installer_location { get; set; }
    }

    public class PatchScript
    {
        public IEnumerable<PatchJob> ota_list { get; init; } = Enumerable.Empty<PatchJob>();
        /// <summary>
        /// Nullable and settable, so null means the flag has not been set yet, as opposed to an
        /// explicit false.
        /// </summary>
        public bool? ota_scheduled { get; set; }
    }

    /// <summary>
    /// None is the zero value, so an unset JobStep reads as None.
    /// </summary>
    public enum JobStep
    {
        None,
        Fetch,
        Download,
        Extract,
        Schedule,
        Reboot,
        Finalize
    }

    /// <summary>
    /// Repeats the OTA and install codes of IBackend.Job.ResultCode with the same numbers, without
    /// its Cancel, Unacceptable and NotEnoughSpace entries.
    /// </summary>
    public enum ResultCode
    {
        None = 0,

        OtaJson = 12000,    // OTA update.json 
        OtaApk = 12100,     // OTA apk 檔案

        // Install XML
        InstAppSuccess = 30000,         // 安裝 APK 成功
        InstAppFailed = 30001,          // 安裝 APK 失敗
        InstAppNotSupport = 30002,      // 裝置不支援
        InstAppScheduled = 30003,       // 已排程安裝 APK,將於下次開機時安裝
    }
}
