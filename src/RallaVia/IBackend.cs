/*
 * Declares the backend contract for invoking, reporting, updating and resuming jobs, and the Job
 * record those calls pass around. A Job carries a type id, a numeric id and a url, a completion
 * source, and a progress record whose state is derived from its error and counts. The Fail
 * overloads turn exceptions and detail objects into that error text, but only while the job is
 * still processing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Channel = System.Threading.Channels.Channel;
namespace RallaVia;

public interface IBackend
{
    Task Invoke(IContext o, Job job);
    Task Report(IContext o, Job job);
    Task Update(IContext o, Job job);


    Task Resume(IContext o);
    bool Running<V>() where V : Job;
    bool Running(int type);


    public class Job
    {
        public enum ResultCode
        {
            None = 0,
            Cancel = 10002, // 取消
            Unacceptable = 10003, // 驗證 PatchScript 失敗
            NotEnoughSpace = 11104, // 空間不足

            OtaJson = 12000, // OTA update.json fetch failed
            OtaApk = 12100, // OTA apk 檔案 download failed

            // Install XML
            InstAppSuccess = 30000, // 安裝 APK 成功
            InstAppFailed = 30001, // 安裝 APK 失敗
            InstAppNotSupport = 30002, // 裝置不支援
            InstAppScheduled = 30003 // 已排程安裝 APK,將於下次開機時安裝
        }

        public int task_type_id { get; init; }
        public ulong id { get; init; } // 異動次數/版號

        public string url { get; init; } = null!;

        /// <summary>
        /// A public field created with each Job, so any holder of the job can complete or await it;
        /// Fail only touches Progress and leaves this source alone.
        /// </summary>
        public TaskCompletionSource Completion = new();

        public ProgressStatus Progress { get; set; } = new();

        public void Fail(string? reason)
        {
            // This guard makes the first failure stick: once Error is set, or Done has reached
            // Total, Type is no longer Processing and later Fail calls change nothing.
            if (Progress.Type != Domain.Progress.Processing)
                return;

            Progress.Error = reason ?? string.Empty;
            // Type still reports Fail after Total is zeroed, because Error is checked before the
            // counts; a null reason is stored as an empty one for that reason.
            Progress.Total = 0;
        }

        public void Fail(object? detail)
        {
            if (Progress.Type != Domain.Progress.Processing)
                return;

            // Serialize2 turns the detail object into text for Error; the anonymous objects built
            // by the two overloads below end up here.
            Progress.Error = detail.Serialize2(JSON.Format);
            Progress.Total = 0;
        }

        public void Fail(OperationFailed p)
        {
            // Packs the failure's Detail and HResult into one object so both reach Error through
            // the object overload.
            Fail(new
            {
                detail = p.Detail,
                code = p.HResult
            });
        }

        public void Fail(Exception e)
        {
            // Overloads are chosen by static type, so an OperationFailed passed in as Exception is
            // sent to its own overload here, which keeps its Detail instead of its Message.
            if (e is OperationFailed p) { Fail(p); return; }

            Fail(new
            {
                detail = e.Message,
                code = e.HResult
            });
        }

        #region  Fields

        public class ProgressStatus
        {
            public string? Error { get; set; } // error info
            public ulong? Total { get; set; } // 任務總數
            public ulong? Done { get; set; } // 任務已完成數量
            public string? Message;
            public bool Closed { get; set; }

            public Domain.Progress Type
            {
                get
                {
                    if (Error != null)
                        return Domain.Progress.Fail;

                    // A lifted comparison: if Done or Total is null the test is false and the job
                    // stays Processing. Done 3 with Total 3 gives Done; Done 2 with Total 5 stays
                    // Processing.
                    if (Done >= Total)
                        return Domain.Progress.Done;

                    return Domain.Progress.Processing;
                }
            }
        }

        #endregion
    }

    public class JobOTA : Job { }

    public class JobSchedule : Job { }

    public class JobDispatch : Job { }
}
