/*
 * Runs an over-the-air update job. It fetches the patch description, which is cached in config,
 * picks the matching package, downloads and unzips it, writes a batch file of optional installers,
 * registers a Windows scheduled task from an embedded template, and reboots. The job record's Step
 * decides where it resumes: below 1 it drops the cached patch, below 5 it runs the whole chain and
 * reports steps 1–5, and otherwise it finishes the record and deletes the OTA home directory. A
 * new launch or a device termination cancels the context of the launch before it.
 */
using System.Reflection;
using System.Xml.Linq;
using Pbk3 = Scms.Proto.Backend.V3;
namespace RallaVia.Backend;

internal record PatchV3 : IComponent, Patch.IControl
{
	/// <summary>
	/// Context of the launch in progress, guarded by lock(this). Each launch replaces it and Cancel
	/// clears it.
	/// </summary>
	IContext? Current;
	private static async Task<Pbk3.EdgeDevPatch> Fetch(IContext o, Dispatch.IRecord a)
	{
		Config5.IElement<Pbk3.EdgeDevPatch> conf = o.Cfg<Pbk3.EdgeDevPatch>();
		// A saved copy lets a retried job reuse the earlier patch without fetching again or
		// emitting PatchReceived twice.
		Pbk3.EdgeDevPatch? res = conf.Find(o);
		if (res != null)
		{
			return res;
		}
		res = await o.Get<IRepo.OTA>().Fetch(o, a.Job);
		o.Emit(new PatchReceived());
		conf.Save(o, res);
		return res;
	}

	private static async Task<FileInfo> Download(IContext o, Pbk3.EdgeDevPatchRecord a)
	{
		IRepo.OTA repo = o.Get<IRepo.OTA>();
		IFile file = repo.Find(o, a);
		await file.Fetch(o);
		return file.Info!;
	}
	static async Task<FileInfo> Download(IContext o, Pbk3.EdgeDevPatch a)
	{
		// Takes the first record whose package name matches the configured one, so later
		// duplicates are ignored.
		Pbk3.EdgeDevPatchRecord? ota = a.OtaList.FirstOrDefault(ota => ota.PackageName == o.Get(Variable.RALLAVIA_PACKAGENAME));
		if (ota == null)
		{
			throw new NotFound(o) { Detail = "ota package not found", Status = 12000 };
		}

		if (ota.Flavor != o.Get(Variable.RALLAVIA_APPFLAVOR))
		{
			throw new InvalidFormat(o) { Detail = "flavor mismatch", Status = 12000, Reason = ota.Flavor };
		}

		// The check is skipped if the local version code does not parse. With a local code of 120,
		// a patch at 119 throws, while a patch at 120 proceeds.
		if ((UInt32.TryParse(o.Get(Variable.RALLAVIA_VERSIONCODE), out uint local) && ota.VersionCode < local))
		{
			throw new InvalidFormat(o) { Detail = "downgrade is not allowed", Status = 12000 };
		}

		return await Download(o, ota);
	}

	private static async Task<DirectoryInfo> Extract(IContext o, FileInfo a)
	{
		// For "pkg.zip" the archive is extracted into a sibling "pkg" directory, and any earlier
		// extraction there is deleted first.
		string dirname = Path.GetFileNameWithoutExtension(a.FullName);
		DirectoryInfo dir = new DirectoryInfo(Path.Combine(a.DirectoryName ?? Environment.CurrentDirectory, dirname));
		if (dir.Exists)
		{
			dir.Delete(true);
		}
		Format.Unzip(a, dir);
		dir.Refresh();
		o.Emit(new PatchExtracted(dir.FullName));
		return await Task.FromResult(dir);
	}

	private static async Task<XDocument> Manifest(IContext o, DirectoryInfo dir)
	{
		XDocument xml = XDocument.Load(Path.Combine(dir.FullName, ".appmanifest"));
		string bat = Path.Combine(dir.FullName, ".bat");
		IRepo.OTA ota = o.Get<IRepo.OTA>();
		List<string> cmd = new List<string>();
		foreach (XElement node in Format.Select(xml, "OptionalDependency"))
		{
			string? uri = node.Attribute("DownloadUrl")?.Value;
			if (!string.IsNullOrEmpty(uri))
			{
				IFile file = ota.Find(o, uri);
				FileInfo? i = await o.Then(() => file.Fetch(o));
				// Missing files and files under 1024 bytes are skipped silently. A non-.exe file
				// gets an echo line instead of a command, and "|| echo fail" prints fail on a
				// nonzero exit.
				if (i is { Exists: true, Length: >= 1024 })
				{
					string arg = node.Attribute("InstallArguments")?.Value ?? string.Empty;
					string? ext = Path.GetExtension(i.FullName)?.ToLower();
					cmd.Add(ext == ".exe" ? $"\"{i.FullName}\" {arg} || echo fail" : "echo " + ext + " is not supported");
					o.Emit(new PatchNotified("Optional", new { uri }));
				}
			}
		}

		if (cmd.Count == 0)
		{
			// Keeps the .bat non-empty even when no dependency qualifies.
			cmd.Add("@rem none");
		}
		File.WriteAllLines(bat, cmd);
		return await Task.FromResult(xml);
	}

	private static async Task Schedule(IContext o, FileInfo msi)
	{
		const string name = "RallaVia\\OTA";
		string pack = o.Get(Variable.RALLAVIA_PACKAGENAME);
		DirectoryInfo dir = o.Home(IExpress.LOG);
		Stream? stream = Format.Stream(Assembly.GetExecutingAssembly(), "Component.Patch.xml");
		string template = (stream == null ? null : Format.String(stream))!;
		// Expects the .bat that Manifest wrote into the extraction directory to sit beside the
		// installer.
		string script = Path.Combine(msi.DirectoryName ?? string.Empty, ".bat");
		string task = Path.Combine(o.Home(IExpress.CNF).FullName, "PatchSchedule.xml");
		File.WriteAllText(path: task, contents: template
		                                        .Replace("{MSI}", msi.FullName)
		                                        .Replace("{LOG}", Path.Combine(dir.FullName, "ota." + pack + ".log"))
		                                        .Replace("{CWD}", Environment.CurrentDirectory)
		                                        .Replace("{CMD}", script)
		                                        .Replace("{NAME}", name));

		Device.IDesktop client = o.Get<Device.IDesktop>();
		// /F overwrites an existing task of the same name. Any nonzero exit code throws status
		// 30001.
		if (await client.Launch(o, client.Command("schtasks", new[] { "/Create", "/XML", task, "/TN", name, "/F" })) != 0)
		{
			throw new OperationFailed(o)
			      {
				      Detail = "fail to create schedule task",
				      Status = 30001
			      };
		}
		o.Emit(new PatchScheduled());
	}

	private static async Task Cleanup(IContext o)
	{
		o.Home(IExpress.OTA).Delete(true);
		o.Emit(new PatchFinalized());
		await Task.CompletedTask;
	}

	private static async Task Reboot(IContext o)
	{
		await o.Get<Watchdog.IControl>().Deactive(o, "for ota");
		o.Emit(new PatchRebooting());
		await o.Get<Device.IDesktop>().Reboot(o, "RallaVia\\OTA");
		// Launch returns only after three minutes have passed since the reboot request.
		await o.Wait(TimeSpan.FromMinutes(3));
	}

	public async Task Launch(IContext o, Dispatch.IRecord a)
	{
		// Cancelling the old context and storing the new one happen under the same lock. The
		// context returned by Emit serves as o for the rest of the job.
		lock (this)
		{
			Current?.Cancel();
			o = Current = o.Emit(new PatchLaunched());
		}

		if (a.Step < 1)
		{
			o.Cfg<Pbk3.EdgeDevPatch>().Drop(o);
		}

		if (a.Step < 5)
		{
			await a.Send(o, 1, 6);
			Pbk3.EdgeDevPatch res = await Fetch(o, a);
			await a.Send(o, 2);
			FileInfo msi = await Download(o, res);
			await a.Send(o, 3);
			DirectoryInfo dir = await Extract(o, msi);
			XDocument xml = await Manifest(o, dir);
			// If any element is missing, filename is null and the path resolves to dir itself.
			// That path is not an existing file, so the job throws 12100.
			XElement? package = xml == null ? null : Format.Property(xml, "Package");
			XElement? properties = package == null ? null : Format.Property(package, "Properties");
			string? filename = properties == null ? null : Format.Property(properties, "FileName")?.Value;
			FileInfo file = new FileInfo(Path.Combine(dir.FullName, filename ?? string.Empty));
			if (!file.Exists)
			{
				throw new NotFound(o)
				      {
					      Detail = "installer file is missing",
					      Status = 12100
				      };
			}

			o.Emit(new PatchExtracted(file.FullName));

			await a.Send(o, 4);
			await Schedule(o, file);
			await a.Send(o, 5);
			await Reboot(o);
		}
		else
		{
			// A step of 5 or more only finalizes the record and removes the OTA home.
			await a.Fini(o);
			await Cleanup(o);
		}
	}

	public void Cancel(IContext o)
	{
		lock (this)
		{
			// With no launch tracked, Cancel returns without emitting PatchCanceled.
			if (Current == null) return;
			Current?.Cancel();
			Current = null;
		}

		o.Emit(new PatchCanceled());
	}

	public void Setup(IExpress app)
	{
			Config5.IControl cm = app.Get<Config5.IControl>();
			app.Use(cm.GRPC<Pbk3.EdgeDevPatch>("PatchScript"));
			// Patch dispatches of type PATCH_UPDATEV2 run Launch, and a terminated device cancels
			// the launch in progress.
			app.Get<Dispatch.IControl>().Handle(Dispatch.Type.PATCH_UPDATEV2, (o, a) => Launch(o, a));
			app.On<DeviceTerminated>((_, e) =>
			{
				Cancel(app.Context<DeviceTerminated>(e));
			});
	}
}
