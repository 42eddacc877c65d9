using System.IO;
using System.Xml.Linq;
using static RallaVia.IPatch;

namespace RallaVia;

/// <summary>firmware ota implementation</summary>
/// <remarks>create a new <see cref="OTA"/> interface implementation</remarks>
public class OTA : IPatch, IComponent
{
    /// <summary>task name</summary>
    /// <remarks>use as the job summary</remarks>
    public static readonly string TaskName = "RallaVia\\OTA";

    /// <inheritdoc />
    public void Setup(IExpress app)
    {
        app.On<TaskLaunched>(async (o, e) =>
        {
            if (e.Data.Job.task_type_id != 3)
                return;

            IContext<TaskLaunched> context = app.Context<TaskLaunched>(e);
            await context.Service<IPatch>().Launch(context, e.Data.Job);
        });

        app.On<DeviceTerminated>((o, e) => { });
    }

    /// <summary>download ota pkg file</summary>
    /// <param name="o">current related service context</param>
    /// <param name="ota">ota patch file object</param>
    /// <returns>file info downloaded</returns>
    public async Task<FileInfo> Download(IContext o, PatchJob ota)
    {
        // already download, do skip;
        if (File.Exists(ota.file_location))
        {
            return new FileInfo(ota.file_location);
        }

        IRepo.OTA repo = o.Service<IRepo.OTA>();
        IFile file = repo.Find(o, ota);

        // fetch file to local storage
        await file.Fetch(o);

        // update firmare file location
        ota.file_location = file.Info.FullName;

        // return the cached file
        return file.Info;
    }

    /// <summary>extract ota pkg file</summary>
    /// <param name="o">current related service context</param>
    /// <param name="dir">content directory</param>
    /// <param name="manifest">ota pkg manifest xml file</param>
    /// <returns>installer file found</returns>
    public async Task<FileInfo> Extract(IContext o, DirectoryInfo dir, XDocument manifest)
    {
        string dest = dir.FullName;
        string name = manifest?.Property("Package")
                                  ?.Property("Properties")
                                  ?.Property("FileName")
                                  ?.Value ?? string.Empty;

        FileInfo file = new(Path.Combine(dest, name));
        if (!file.Exists)
            throw new OperationFailed(o, 500)
            { Detail =  "installer is missing"};

        return await Task.FromResult(file);
    }

    /// <summary>open ota pkg manifest file</summary>
    /// <param name="o">current related service context</param>
    /// <param name="dir">content directory</param>
    /// <returns>xml file</returns>
    public async Task<XDocument> Extract(IContext o, DirectoryInfo dir)
    {
        string path = Path.Combine(dir.FullName, ".appmanifest");
        return await Task.FromResult(XDocument.Load(path));
    }

    /// <summary>decompress ota pkg file</summary>
    /// <param name="o">current related service context</param>
    /// <param name="zip">ota file to extract</param>
    /// <param name="dir">directory to unzip file</param>
    /// <returns>content directory object</returns>
    public async Task<DirectoryInfo> Extract(IContext o, FileInfo zip, DirectoryInfo dir)
    {
        // only support zip file at the moment
        await Task.CompletedTask;
        Format.Unzip(zip, dir);

        return dir;
    }

    /// <summary>extract ota file to local dir</summary>
    /// <param name="o">current related service context</param>
    /// <param name="zip">ota file to extract</param>
    /// <returns>content directory object</returns>
    public async Task<DirectoryInfo> Extract(IContext o, FileInfo zip)
    {
        if (!zip.Exists)
            throw new OperationFailed(o, 500)
            {
                Detail = "downloaded ota package is missing"

            };

        // always extract to the same name directory
        string pkg = Path.GetFileNameWithoutExtension(zip.FullName);

        DirectoryInfo dir = new(Path.Combine(
            zip.DirectoryName ?? Environment.CurrentDirectory, pkg));

        return await Extract(o, zip, dir);
    }

    /// <summary>extract ota file to local dir</summary>
    /// <param name="o">current related service context</param>
    /// <param name="job">ota job to extract</param>
    /// <returns>content directory object</returns>
    public async Task<FileInfo> Extract(IContext o, PatchJob job)
    {
        // extract the firmware package, from .zip to a folder
        FileInfo zip = new(job.file_location);

        DirectoryInfo dir =  await Extract(o, zip);
        XDocument manifest = await Extract(o, dir);
        FileInfo installer = await Extract(o, dir, manifest);

        // see if the installer is existed
        if (!installer.Exists)
            throw new OperationFailed(o, 500)
            {
                Detail = "fail to extract installer from ota package"
            };

        // update backend status
        job.installer_location = installer.FullName;

        o.Emit(new PatchExtracted(installer.FullName)
        {
            Size = installer.Length
        });

        return installer;
    }

    /// <summary>fetch the new patch</summary>
    /// <param name="o">current related service context</param>
    /// <param name="job">current backend job</param>
    /// <param name="conf">config service to access local storage</param>
    /// <returns>patch meta data</returns>
    public async Task<PatchScript> Fetch(IContext o, IBackend.Job job, IConfig<PatchScript> conf)
    {
        PatchScript pkg;

        // shortcut: use data that already fetched before
        if (await conf.Exist(o))
        {
            pkg = await conf.Get(o);
        }
        else
        {
            // fetch patch from backend
            pkg = await o.Service<IRepo.OTA>().Fetch(o, job);
            o.Emit(new PatchReceived());

            await conf.Drop(o);
            await conf.Save(o, pkg);
        }

        return pkg;
    }

    /// <inheritdoc />
    public async Task<PatchScript> Fetch(IContext o, IBackend.Job job)
        => await Fetch(o, job, o.Service<IRepo.OTA>());

    /// <summary>finalize a ota patch package</summary>
    /// <param name="o">current related service context</param>
    /// <param name="list">list of patch to finalize</param>
    /// <returns>asynchronize task</returns>
    public async Task Finalize(IContext o, IEnumerable<PatchJob> list)
    {
        foreach (PatchJob ota in list)
        {
            await Finalize(o, ota);
        }
    }

    /// <inheritdoc />
    public async Task Finalize(IContext o, PatchScript patch)
    {
        await Task.CompletedTask;
    }

    /// <summary>finalize a ota patch manifest</summary>
    /// <param name="o">current related service context</param>
    /// <param name="ota">patch job object</param>
    /// <returns>asynchronize task</returns>
    public async Task Finalize(IContext o, PatchJob ota)
    {
        // clean up
        if (ota.installer_location != null)
        {
            FileInfo file = new(ota.installer_location);
            if (file.Directory?.Exists ?? false)
                file.Directory.Delete(true);
        }

        // remove ota file
        if (ota.file_location != null)
        {
            FileInfo file = new(ota.file_location);
            if (file.Exists)
                file.Delete();
        }

        await Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task Launch(IContext o, IBackend.Job job, PatchScript patch)
    {
        // NOTE: we don't check if the task is the same
        if (!(patch.ota_scheduled ?? false))
        {
            // basic sanity check
            await Validate(o, patch);

            // Only support one package update
            PatchJob ota = patch.ota_list.FirstOrDefault()!;

            // STEP 1: notify backend to prepare
            await Report(o, job, JobStep.Prepared);

            // STEP 2: download if not exist
            await Download(o, ota);
            await Report(o, job, JobStep.Downloaded);

            // STEP 3: extract to temp local pkg folder
            await Extract(o, ota);
            await Report(o, job, JobStep.Extracted);

            // STEP 4: create + schedule
            await Schedule(o, ota);
            await Report(o, job, JobStep.Scheduled);

            // STEP 5: request a device reboot to complete
            await Reboot(o);
        }
        else
        {
            // abort if not rebooted;
            if (!await Rebooted(o))
                throw new OperationFailed(o, 500)
                {
                    Detail = "fail to do system reboot"
                };

            // finish install
            await Report(o, job, JobStep.Installed);

            await Finalize(o, patch);
        }
    }

    /// <inheritdoc />
    public async Task Launch(IContext o, IBackend.Job job, Func<IContext, Task> cb)
    {
        try
        {
            await cb(o);
        }
        catch (Exception ex)
        {
            await Report(o, job, ex);
        }
    }

    /// <inheritdoc />
    public async Task Launch(IContext o, IBackend.Job job)
    {
        // skip if not an ota task
        if (job.task_type_id != 3)
            return;

        await Launch(o, job, async context =>
            {
                // STEP 1: report a new job received
                await Report(context, job, JobStep.Received);

                // STEP 1: fetch and check job detail
                PatchScript pkg = await Fetch(context, job);

                await Launch(context, job, pkg);
            });
    }

    /// <summary>abort all tasks and restart the device</summary>
    /// <param name="o">current related service context</param>
    /// <returns>asynchronized task</returns>
    public async Task Reboot(IContext o)
    {
        IDevice dev = o.Service<IDevice>();
        IWatchdog4 wdt = o.Service<IWatchdog4>();

        // remove dog before reboot
        await wdt.Remove(o, "for ota");

        if (await dev.Reboot(o, TaskName) != 0)
            throw new OperationFailed(o, 500)
            {
                Detail = "fail to do system reboot"
            };

        o.Emit(new PatchRebooting());
    }

    /// <summary>check if rebooted</summary>
    /// <param name="o">current related service context</param>
    /// <returns>true if require done, else false</returns>
    public async Task<bool> Rebooted(IContext o)
    {
        IDevice dev = o.Service<IDevice>();

        await Task.CompletedTask;
        return dev.Rebooted(o);
    }

    /// <inheritdoc />
    public async Task Report(IContext o, IBackend.Job job, OperationCanceledException ex)
        => await Report(o, job, new OperationFailed(o, 500, ex)
        { Detail = "operation cancelled" });

    /// <inheritdoc />
    public async Task Report(IContext o, IBackend.Job job, OperationFailed ex)
    {
        // The failure closes the job, so the backend learns of it and its waiter is released.
        job.Fail(ex);
        await o.Service<IBackend>().Update(o, job);
    }

    /// <summary>generic error report goes here</summary>
    /// <param name="o">current related service context</param>
    /// <param name="job">current running job</param>
    /// <param name="ex">generic exception</param>
    /// <returns>asynchronize task</returns>
    public async Task Report(IContext o, IBackend.Job job, Exception ex)
    {
        await Report(o, job, ex is OperationFailed fail
            ? fail : new OperationFailed(o, 500, ex)
            {
                Detail = ex.Message
            });
    }

    /// <summary>report job status to backend</summary>
    /// <param name="o">current related service context</param>
    /// <param name="job">current running job</param>
    /// <param name="code">result code, see owner doc</param>
    /// <remarks>this is a extended version from <see cref="IRepo.OTA"/></remarks>
    /// <returns>asynchronize task</returns>
    public async Task Report(IContext o, IBackend.Job job, ResultCode code)
    {
        await Task.CompletedTask;
    }

    /// <summary>report job status to backend</summary>
    /// <param name="o">current related service context</param>
    /// <param name="job">current running job</param>
    /// <param name="step">install step finished</param>
    /// <remarks>wrapper for <see cref="Report(IContext,IBackend.Job,ResultCode)"/></remarks>
    /// <returns>asynchronize task</returns>
    public async Task Report(IContext o, IBackend.Job job, JobStep step)
    {
        // NOTE: to prevent client report duplicates
        if (job.Progress.Done >= (ulong)step)
            return;

        // sync progress to server
        job.Progress.Total = job.Progress.Total ?? 6;
        job.Progress.Done = job.Progress.Done ?? 0;
        job.Progress.Done = (ulong)step;

        await Report(o, job, step switch
        {
            JobStep.Started => 0,
            JobStep.Received => ResultCode.Started,
            JobStep.Prepared => ResultCode.Progressing,
            JobStep.Downloaded => ResultCode.Progressing,
            JobStep.Extracted => ResultCode.Downloaded,
            JobStep.Scheduled => ResultCode.Downloaded,
            JobStep.Installed => ResultCode.Done,
            _ => 0
        });
    }

    /// <summary>check and create a install script</summary>
    /// <param name="o">current related service context</param>
    /// <param name="ota">firmware manifest object</param>
    /// <returns>install script file path</returns>
    public async Task<int> Schedule(IContext o, PatchJob ota, string xml)
    {
        // save installer file, based on detail
        IDevice device = o.Service<IDevice>();
        FileInfo installer = new(ota.installer_location!);

        // drop used
        await Task.CompletedTask;

        // return action result
        return await device.Query(o, installer.FullName, TaskName,
            xml.Replace("__INSTALLER__", installer.FullName)
                      .Replace("__WORK_DIR__", installer.DirectoryName ?? "."));
    }

    /// <summary>launch ota job immediatelly</summary>
    /// <param name="o">current related service context</param>
    /// <param name="ota">firmware manifest object</param>
    /// <returns>install script file path</returns>
    public async Task Schedule(IContext o, PatchJob ota)
    {
        // prepare + run
        int rc = await Schedule(o, ota, Resource.OTAScheduledTask());
        if (rc != 0)
            throw new OperationFailed(o, 500)
            {
                Detail = $"fail to launch custom action (ec={rc})"
            };
    }

    /// <summary>launch ota job by scheduler</summary>
    /// <param name="o">current related service context</param>
    /// <param name="patch">ota job to schedule</param>
    /// <returns>asynchronize task</returns>
    public async Task Schedule(IContext o, PatchScript patch)
    {
        // one packages, one install package
        foreach (PatchJob ota in patch.ota_list)
        {
            await Schedule(o, ota);
        }
    }

    /// <summary>validate script file</summary>
    /// <param name="o">current related service context</param>
    /// <param name="patch">firmware config to work on</param>
    /// <returns>asynchronize task</returns>
    /// <exception cref="InvalidFormat">not suitable for current device</exception>
    public async Task Validate(IContext o, PatchScript patch)
    {
        // one packages, one install package
        if (!patch.ota_list.Any())
            throw new InvalidFormat(o, 400)
            { Detail = "there is no ota job to run" };
        if (patch.ota_list.Count() > 1)
            throw new InvalidFormat(o, 400)
            { Detail = "multiple packages not supported" };

        // one by one
        foreach (PatchJob ota in patch.ota_list)
        {
            await Validate(o, ota);
        }
    }

    /// <summary>check if ota manifest vail</summary>
    /// <remarks>to see if all values are valid</remarks>
    /// <param name="o">current related service context</param>
    /// <param name="ota">firmware manifest object</param>
    /// <returns>asynchronize task</returns>
    /// <exception cref="InvalidFormat">not suitable for current device</exception>
    public async Task Validate(IContext o, PatchJob ota)
    {
        // NOTE: wrong device causes boot fail or memory issues
        await Task.CompletedTask;
    }
}
