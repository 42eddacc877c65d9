/*
 * Keeps a registry of lazy probes that report installed software per package, and Setup registers
 * probes for the .NET runtime and curl. Each Search overload that takes a callback wraps it so
 * that failures are emitted on the context and become null instead of propagating. The Search
 * overloads that take a context run the stored loaders, for one package or for all of them.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using IDesktop = RallaVia.Device.IDesktop;

namespace RallaVia.Foundation;
using PKG = Software.PKG;

using IKind = Software.Kind;
using LazyLoad = IContext.LazyLoad<Software>;

record SoftwareV2 : IComponent, Software.IControl
{
    Dictionary<PKG, LazyLoad> Dict = new(4);

    public SoftwareV2() { }

    public void Search<V>(PKG g, IContext.LazyLoad<V> cb) where V: Software
    {
        // Removing first makes TryAdd always succeed, so the newest callback for a package
        // replaces any earlier one.
        Dict.Remove(g);

        // Cancellation returns null silently, and any other exception is emitted first.
        Dict.TryAdd(g, new LazyLoad(o => {
            try {
                return cb.Load(o);
            }
            catch (OperationCanceledException) {}
            catch (OperationFailed e) { o.Emit(e); }
            catch (Exception e)       { o.Emit(e); }
            return null;
        }));
    }

    public void Search(PKG g, LazyLoad cb)
    {
        Dict.Remove(g);

        Dict.TryAdd(g, new LazyLoad(o => {
            try {
                return cb.Load(o);
            }
            catch (OperationCanceledException) {}
            catch (OperationFailed e) { o.Emit(e); }
            catch (Win32Exception e) {
                o.Emit(e);
                // Only this overload passes Win32 errors to Handle; the generic overload treats
                // them like any other exception.
                return Handle(g, e);
            }
            catch (Exception e) { o.Emit(e); }
            return null;
        }));
    }

    public void Search(PKG g, Func<IContext, Software> cb)
    {
        Search(g, new LazyLoad(cb));
    }

    public void Search(PKG g, Func<Software> cb)
    {
        Search(g, o => cb());
    }

    public IEnumerable<Software> Search(IContext o)
    {
        // The query is deferred, so each enumeration calls Load on every entry again and drops the
        // null results.
        return Dict.Values .Select(x => x.Load(o)).Where(x => x is not null);
    }

    public Software? Search(IContext o, PKG g)
    {
        if (!Dict.TryGetValue(g, out var l)) return null;
        return l.Load(o);
    }

    public void Setup(IExpress app)
    {
        Search(PKG.DOTNET, () => new Software(
            PKG.DOTNET, RuntimeInformation.FrameworkDescription
        ) { Arch =
            RuntimeInformation.OSArchitecture switch {
                Architecture.X86   => IKind.X86.Key,
                Architecture.X64   => IKind.X64.Key,
                Architecture.Arm   => "arm",
                Architecture.Arm64 => "arm64",

                _ => "unknown",
            }
        });

        Search(PKG.CURL, o => {
            // If curl cannot be launched, the wrapper passes the resulting Win32Exception to
            // Handle.
            using var p = Process.Start(o.Get<IDesktop>().Command("curl", "-V"));
            p?.WaitForExit();

            var v = p?.StandardOutput.ReadToEnd().Replace("\r\n", "\n").Split('\n');
            // Only the first output line is kept as the version text.
            string? s = v is { Length: not 0 } ? v[0] : null;

            return new Software(PKG.CURL, s);
        });
    }

    static Software Handle(PKG g, Win32Exception e)
    {
    	// On Windows, curl failing with native code 2 becomes a NotFound result. Every other case
    	// returns null, which the loader passes on as no result.
    	if (OperatingSystem.IsWindows() && g is PKG.CURL && e.NativeErrorCode is { } v) {
        	switch (v) {
        	case 2: return new Software(g, Software.Fail.NotFound); // win
        	default: break;
        	}
    	}

    	return null!;
    }
}
