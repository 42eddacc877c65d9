/*
 * Handles licensing bound to a single machine. A license is activated from a key code fetched from
 * the backend, an encrypted license file, an existing installation's .lic file, or a generated
 * trial. Every activation route ends in Activate(IContext, License.Sign), which checks the
 * signature and hardware binding, saves the sign, sets Current and resolves Validation. Event
 * handlers registered in Setup react to that state: they restore a saved license at client start,
 * run a trial expiry timer, and run an offline grace countdown while MQTT is disconnected. The
 * Expiration and Toleration slots hold the context of whichever timer is running, so that later
 * events can cancel it.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

#pragma warning disable CA1416

namespace RallaVia.Generic;

record LicenseV3 :IComponent,License.IControl
{
    /// <summary>
    /// True once some activation path has called Validation.Resolve(). It turns false again after
    /// LicenseExpired calls Reset().
    /// </summary>
    public bool Activated => Validation.Resolved();

    /// <summary>
    /// Gate that Validate awaits. Activation resolves it and the LicenseExpired handler resets it.
    /// </summary>
    private readonly IContext.Awaitable Validation = new();

    /// <summary>
    /// Context of the running trial-expiry wait, if any. It is replaced or cleared through Set, and
    /// whatever value Set hands back gets cancelled.
    /// </summary>
    private readonly IContext.Atomic<IContext> Expiration = new(null!);

    /// <summary>
    /// Context of the running offline grace countdown. A non-cancelled value here makes a new
    /// disconnect return early instead of starting a second countdown.
    /// </summary>
    private readonly IContext.Atomic<IContext> Toleration = new(null!);

    /// <summary>
    /// The element most recently activated. The MQTTDisconnected handler re-checks it to decide
    /// whether the grace countdown is needed.
    /// </summary>
    private readonly IContext.Atomic<License.IElement> Current = new(null!);

    /// <summary>
    /// Only the Premise mode waits for activation. Every other mode completes at once, so callers
    /// in those modes are never blocked by licensing.
    /// </summary>
    public Task Validate(IContext o,IExpress.Mode mode)
    {
        if (mode != IExpress.Premise)
            return Task.CompletedTask;

        return Validation.Wait(o);
    }
    public Task Validate(IContext o)
    {
        var cfg = o.Cfg<DeviceSolution>().Find(o);

        // A missing config or an empty Type counts as Premise, so such devices wait on Validation.
        var mode = string.IsNullOrEmpty(cfg?.Type)
                 ? IExpress.Premise
                 : new(cfg.Type);

        return Validate(o,mode);
    }

    public Task Activate(IContext o, string text)
    {
        // Accepts only the two layouts Code understands: four dash-separated groups of four
        // letters or digits, or a plain 16-character string.
        var c = Code(text) ?? throw new InvalidFormat(o, 400)
        {
            Detail = "unable to parse license key"
        };

        return Activate(o, c);
    }

    /// <summary>
    /// Validates the sign before anything is saved or announced. A sign that fails is thrown as its
    /// OperationFailed, and nothing is persisted or resolved.
    /// </summary>
    public Task Activate(IContext o, License.Sign sign)
    {
        var e = new Element(sign);

        var then = e.Valid(o);

        if (then != null)
            throw then;

        o.Cfg<License.Sign>().Save(o,sign);

        // Current must be set before Resolve so that anything woken by Validation sees the new
        // element.
        Current.Set(e);

        Validation.Resolve();

        o.Emit<LicenseActivated>(new LicenseActivated(e));

        return Task.CompletedTask;
    }

    /// <summary>
    /// The credential is the first adapter's MAC joined to the CPU id with a comma, encrypted with
    /// the license-file key. It is the same value GeneratorQuery builds.
    /// </summary>
    public async Task Activate(IContext o, License.Code code)
    {
        var sym = o.Get<Crypto.ISymmetric<Crypto.LICENSEFILE>>();
        var api = o.Get<IBackend4>();
        var dev = o.Get<Device.IDesktop>();
        // First throws when the device reports no network adapter.
        var adp = MAC(dev).First();
        var cpu = CPUID(dev);
        var key = string.Join(',', adp, cpu);
        var dat = await api.Fetch(o, new IBackend4.ApiLicenseGeneratorQuery
        {
            serialnumber = SN(code),
            product = License.Node.Custom_RallaVia_v3.Name,
            name = $"ProductID_{adp}.txt",
            credential = sym.Encrypt(key)
        });

        // The LicenseRetrieved handler in Setup writes this payload to disk before it is parsed
        // and activated below.
        o.Emit<LicenseRetrieved>(new LicenseRetrieved(code, dat.payload));

        var lic = Cert(o,License.Node.Custom_RallaVia_v3 , dat.payload);

        await Activate(o, lic);
    }

    public Task Activate(IContext o, License.Kind kind)
    {
        // Whatever the requested kind, this path issues a trial sign and activates it.
        var s = Trial.Issue(o);

        return Activate(o, s);
    }

    public Task Activate(IContext o,License cert)
    {
        // Hashes the certificate to get a sign, so any license parsed by Cert can take the common
        // activation path.
        var s = Sign(o, cert);

        return Activate(o, s);
    }

    public Task Activate(IContext o, Uri file)
    {
        var content = File.ReadAllBytes(file.LocalPath);
        
        o.Emit<LicenseImported>(new LicenseImported(content));

        var lic = Cert(o, License.Node.Custom_RallaVia_v3, content);
        
        return Activate(o, lic);
    }

    /// <summary>
    /// Builds a seven-day self-signed client license for this machine. Nothing here signs or
    /// activates it.
    /// </summary>
    public License Generate(IContext o)
    {
        return new License
        {
            Generated = DateTimeOffset.Now,
            ValidEnd = DateTimeOffset.Now.AddDays(7),
            ValidDays = 7,
            ProductID = ProductID(o),
            ProductName = "SelfSigned",
            ProductType = "Client",
            ProductClientNum = 1.ToString(),
            Issuer = License.Field.Issuer.APP.Value
        };
    }

    public IBackend4.ApiLicenseGeneratorQuery GeneratorQuery(IContext o)
    {
        var sym = o.Get<Crypto.ISymmetric<Crypto.LICENSEFILE>>();
        var dev = o.Get<Device.IDesktop>();
        var adp = MAC(dev).First();
        var cpu = CPUID(dev);
        var key = string.Join(',', adp, cpu);

        return new IBackend4.ApiLicenseGeneratorQuery
        {
            name = $"ProductID_{adp}.txt",
            credential = sym.Encrypt(key)
        };
    }

    public void Setup(IExpress app,Software.IControl sw)
    {
        // Reports the installed version of Client2x from the DisplayVersion registry value, or
        // null off Windows or when the key or value is missing.
        sw.Search(Software.PKG.Client2x, o => {

            if (!OperatingSystem.IsWindows())
                return null;

            using var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\PridaLin\\PowerSign");

            var ver = key?.GetValue("DisplayVersion") ?? null;

            if (ver == null)
                return null;

            return new Software(Software.PKG.Client2x, ver);
        });

        // Migrates a license from an existing installation. The handler takes the first .lic file
        // in the registry's InstallLocation and reads it through the Custom_IMM node. It rebinds
        // that license to this machine's ProductID and re-signs it, so the hardware check can
        // pass.
        app.On<ClientInitializing>(async (_, e) =>
        {
            // Skips the work if the other ClientInitializing handler already restored a saved
            // license.
            if (Validation.Resolved())
                return;
            
            if(!OperatingSystem.IsWindows())
                return;
            
            using var reg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\PridaLin\\PowerSign");

            var path = reg?.GetValue("InstallLocation")?.ToString();
            
            if(path == null)
                return;
            
            var dir = new DirectoryInfo(path);
            
            if(!dir.Exists)
                return;

            var lic = dir
                     .EnumerateFiles("*.lic")
                     .FirstOrDefault();
            
            if(lic == null)
                return;

            var o = app.Context(e);

            var ori = Cert(o,License.Node.Custom_IMM, Format.BYTE(lic));
            var usr = ori with { ProductID = ProductID(o) }; 
            var sig = Sign(o, usr);

            var chk = new Element(sig);

            var end = chk.Valid(o);

            // A failed check throws out of the handler instead of falling back to trial or the
            // saved license.
            if(end != null)
                throw end;
            
            await Activate(o, sig);
        });
    }

    /// <summary>
    /// Registers the Offline and License.Sign config stores and the Trial component, wires every
    /// license event handler, then runs the software-probe Setup overload.
    /// </summary>
    public void Setup(IExpress app)
    {
        var cfg = app.Get<Config5.IControl>();
        
        app.Use<Offline>(cfg.US4D<Offline>("OfflineCountdown"));
        
        app.Use<License.Sign>(cfg.JSON<License.Sign>("LicenseFile"));

        app.Use(new Trial());

        // Restores the saved sign at startup. Unlike Activate, it goes through Apply, so an
        // expired or mismatched sign emits LicenseExpired or LicenseCracked and then quietly
        // leaves Validation unresolved.
        app.On<ClientInitializing>((_, e) =>
        {
            var o = app.Next(e);

            var sig = o.Cfg<License.Sign>().Find(o);

            if (sig == null)
                return;

            var chk = new Element(sig);

            var err = chk.Apply(o);

            if (err != null)
                return;

            Current.Set(chk);

            Validation.Resolve();

            o.Emit(new LicenseActivated(chk));
        });

        app.On<LicenseRetrieved>((_, e) =>
        {
            var d = app.Next(e).Home(IExpress.VAR);
            // The file name is "L" followed by the last two key groups. For example, key
            // AAAA-BBBB-CCCC-DDDD is saved as LCCCCDDDD.
            var s = string.Join(string.Empty, e.Data.Code.Part3, e.Data.Code.Part4);
            File.WriteAllBytes(Path.Combine(d.FullName, $"L{s}"), e.Data.Content);
        });

        // Any new activation cancels a running trial-expiry wait and a running offline countdown.
        app.On<LicenseActivated>((_,e) =>
        {
            Expiration.Set(null!)?.Cancel();
            Toleration.Set(null!)?.Cancel();
        });

        // Resetting the gate makes Premise-mode Validate calls block again until a new activation.
        app.On<LicenseExpired>((_, _) =>
        {
            Validation.Reset();
        });
        
        // For trial certificates, starts the expiry timer with the time remaining until ValidEnd.
        // A missing ValidEnd gives zero.
        app.On<LicenseActivated>((_, e) =>
        {
            if(!e.Data.Cert.Content.Trial) return;

            var o = app.Next(e);
            var at = DateTimeOffset.Now;
            
            var left = e.Data.Cert
                .Content
                .ValidEnd
                ?.Subtract(at)
                ?? TimeSpan.Zero;

            o.Emit<LicenseExpiring>(new LicenseExpiring(e.Data.Cert,left));
        });

        // Registers its context in Expiration, cancelling any earlier wait, and sleeps for the
        // remaining time. When the wait ends, it clears the slot and emits LicenseExpired.
        app.On<LicenseExpiring>(async (_,e) =>
        {
            var o = app.Next(e);
            
            Expiration.Set(o)?.Cancel();

            await o.Wait(e.Data.Left);
            
            Expiration.Set(null!)?.Cancel();
            o.Emit(new LicenseExpired(e.Data.Cert));

        });

        // Reconnecting ends the grace countdown and drops the stored Offline record. The next
        // disconnect therefore starts a fresh period.
        app.On<MQTTConnected>((_, e) =>
        {
            var o = app.Next(e);
            var s = o.Cfg<Offline>();
            
            Toleration.Set(null!)?.Cancel();
            s.Drop(o);
        });
        
        app.On<MQTTDisconnected>(async (_, e) =>
        {
            // A null slot compares as not equal to false, so a new countdown starts only when none
            // exists or the previous one was cancelled.
            if(Toleration.Get()?.Cancelled() == false)
                return;
            
            var o = app.Next(e);

            if (o.Cfg<DeviceSolution>().Find(o)?.Use(IExpress.Premise) == true)
                return;
            
            // No countdown is needed while the current license still validates. Having no license
            // counts as a failure here.
            var cur = Current.Get();
            var v = cur == null ? new NotFound(o, 404) : cur.Valid(o);

            if (v == null)
                return;
            
            var s = o.Cfg<Offline>();

            // The stored record keeps the first disconnect time across restarts. Suppose the
            // disconnect was at T, the maximum is 15 days and it is now T+2 days: the deadline is
            // T+15 days and the wait is 13 days.
            var b = s.Find(o) ?? new Offline(e.Time, Offline.Period(o));
                    
            var c = b.At + b.Max;
            var d = DateTimeOffset.Now;
            var t = c - d;
                    
            s.Save(o, b);
                    
            // The new context becomes the countdown that reconnecting or activation can cancel.
            Toleration.Set(o.Next())?.Cancel();
            o.Emit(new LicensePostponed(c));
                   
            await (Toleration
                 .Get()?
                 .Wait(t)
                  ?? Task.CompletedTask);
                   
            o.Emit(new LicenseRequired());
        });
        
        Setup(app,app.Get<Software.IControl>());
    }

    /// <summary>
    /// Decrypts the file bytes (passed as base64) into LicenseFile XML and reads the common fields
    /// plus the product-specific fields under the given node. It throws Forbidden when the product
    /// is neither Standard nor Pro (case-insensitive) or the type is not Client. It throws
    /// InvalidFormat when the time, ProductID, product, type or client count is missing.
    /// </summary>
    static License Cert(IContext o,License.Node node, Byte[] content)
    {
        var dec = o.Get<Crypto.ISymmetric<Crypto.LICENSEFILE>>().Decrypt(Convert.ToBase64String(content));
        var doc = XDocument.Parse(dec).Element("LicenseFile");
        var tim = doc?.Element("Time")?.Attribute("value")?.Value;
        var pid = doc?.Element("ProductID")?.Attribute("value")?.Value;
        var day = doc?.Element("ValidDays")?.Attribute("value")?.Value;
        var prv = doc?.Element("Private")?.Element("ValidToTime")?.Attribute("value")?.Value;
        var nod = doc?.Element(node.Name);
        var prd = nod?.Element("Product")?.Attribute("value")?.Value;
        var typ = nod?.Element("Type")?.Attribute("value")?.Value;
        var num = nod?.Element("ClientNum")?.Attribute("value")?.Value;

        string[] any = new[] { License.Field.Product.Standard.Value.ToLower(), License.Field.Product.Pro.Value.ToLower() };

        string[] typs = new[] { License.Field.Type.Client.Value.ToLower() };

        if (!any.Contains(prd?.ToLower()))
            throw new Forbidden(o, 403)
            {
                Detail = "product mismatch",
                Reason = new{prd}
            };

        if (!typs.Contains(typ?.ToLower()))
            throw new Forbidden(o, 403)
            {
                Detail = "type mismatch",
                Reason = new{typ}
            };
        
        var lic = new License
        {
            Generated = (tim == null ? null : Format.RFC3339(tim)) ?? throw new InvalidFormat(o, 400)
            {
                Detail = "invalid time format",
                Reason = new{tim}
            },
            ProductID = pid ?? throw new InvalidFormat(o, 400)
            {
                Detail = "invalid ProductID format",
                Reason = new{pid}
            },
            ProductName = prd ?? throw new InvalidFormat(o, 400)
            {
                Detail = "invalid Product format",
                Reason = new{prd}
            },
            ProductType = typ ?? throw new InvalidFormat(o, 400)
            {
                Detail = "invalid Type format",
                Reason = new{typ}
            },
            ProductClientNum = num ?? throw new InvalidFormat(o, 400)
            {
                Detail = "invalid ClientNum format",
                Reason = new{num}
            },
            ValidDays = day == null ? 0 : Format.UInt32(day) ?? 0,
            ValidEnd = (prv == null ? null : Format.RFC3339(prv)) is { } d
                     ? d.AddDays(1).Subtract(TimeSpan.FromMilliseconds(1))
                     : null
        };

        return lic;
    }

    /// <summary>
    /// The signature is a keyed hash of the certificate's JSON form. Element.Valid recomputes it
    /// the same way, so any changed field makes the two differ.
    /// </summary>
    static License.Sign Sign(IContext o, License cert)
    {
        var sha = o.Get<Crypto.IKeyedHash<Crypto.LICENSEFILE>>();

        string org = JSON.Into(cert);
        
        string val = sha.Sum(org); 

        return new License.Sign(val, cert);
    }

    static License.Code? Code(String code)
    {
        string pattern = "^[a-zA-Z0-9]{4}-[a-zA-Z0-9]{4}-[a-zA-Z0-9]{4}-[a-zA-Z0-9]{4}$";

        if (Regex.IsMatch(code, pattern))
        {
            return new License.Code
            {
                Part1 = code.Substring(0, 4),
                Part2 = code.Substring(5, 4),
                Part3 = code.Substring(10, 4),
                Part4 = code.Substring(15, 4)
            };
        }

        // The 16-character form is split into fixed four-character groups without a character
        // check.
        if (code.Length == 16)
        {
            return new License.Code
            {
                Part1 = code.Substring(0, 4),
                Part2 = code.Substring(4, 4),
                Part3 = code.Substring(8, 4),
                Part4 = code.Substring(12, 4)
            };
        }

        return null;
    }

    static string? SN(License.Code code)
    {
        return string.Join('-', code.Part1, code.Part2, code.Part3, code.Part4);
    }

    /// <summary>
    /// Reads ProcessorId through the device's CPU query. It yields an empty string when there is
    /// none, which still forms a comparable key.
    /// </summary>
    static string CPUID(Device.IDesktop dev)
    {
        var wmi = dev.Query(Device.CPU);
        var cpu = wmi.Get("ProcessorId");

        return cpu ?? String.Empty;
    }

    /// <summary>
    /// Encrypts "MAC,CPU" and hex-encodes the resulting bytes. Element.Valid reverses these steps
    /// to recover the two parts.
    /// </summary>
    static string ProductID(IContext o)
    {
        var dev = o.Get<Device.IDesktop>();
        var adp = MAC(dev).First();
        var cpu = CPUID(dev);
        var key = string.Join(',', adp, cpu);
        var val = o.Get<Crypto.ISymmetric<Crypto.LICENSEFILE>>().Encrypt(key);
        var byt = Convert.FromBase64String(val);

        return Format.HEX(byt);
    }

    static IEnumerable<String> MAC(Device.IDesktop dev)
    {
        // Each adapter's physical address is formatted with "-" between bytes. The first one is
        // bound into the ProductID, while validation accepts a match on any adapter.
        return dev.NIC().Select(nic => Format.TEXT(nic.GetPhysicalAddress(), "-"));
    }

    record Offline(DateTimeOffset At, TimeSpan Max)
    {
        /// <summary>
        /// An environment override is capped at 15 days. Without it, the backend's
        /// offline_grace_period in minutes is used, defaulting to 21600 minutes, the same 15 days.
        /// </summary>
        public static TimeSpan Period(IContext o)
        {
            var env = o.Get(Variable.RALLAVIA_OFFLINEGRACEPERIOD);
            var win = env == null ? null : Format.Timeval(env); 

            if (win != null)
                return win.Value < TimeSpan.FromDays(15) ? win.Value : TimeSpan.FromDays(15);

            var edc = o.Cfg<IBackend4.ApiV3EdgeDevProperty>().Find(o);
            var bgp = edc?.offline_grace_period;
            
            return TimeSpan.FromMinutes(bgp ?? 21600);
        }
    }

    record Element(License.Sign Sign) : License.IElement
    {
        public License Content { get; } = Sign.Certificate;

        /// <summary>
        /// Decodes the ProductID back to "MAC,CPU". It rejects a different CPU id first, then a MAC
        /// that no current adapter has, then a time past ValidEnd. With a null ValidEnd the lifted
        /// comparison is false, so such a license never expires here.
        /// </summary>
        private static OperationFailed? Valid(IContext o, License cert)
        {
            var now = DateTimeOffset.Now;

            var sym = o.Get<Crypto.ISymmetric<Crypto.LICENSEFILE>>();
            var pid = Convert.FromHexString(cert.ProductID);
            var key = sym.Decrypt(Convert.ToBase64String(pid));
            var org = key.Split(",");
            var dev = o.Get<Device.IDesktop>();

            if (CPUID(dev) != org[1])
                return new Forbidden(o, 403)
                {
                    Detail = "product(c) mismatch"
                };

            if (!MAC(dev).Contains(org[0]))
                return new Forbidden(o, 403)
                {
                    Detail = "product(m) mismatch"
                };

            if (now > cert.ValidEnd)
                return new Expired(o, 410)
                {
                    Detail = "already expired"
                };

            return null;
        }

        /// <summary>
        /// The signature check runs before the hardware and expiry checks, so a tampered
        /// certificate reports a signature mismatch.
        /// </summary>
        public OperationFailed? Valid(IContext o)
        {
            var rev = LicenseV3.Sign(o, Sign.Certificate);

            if (rev.Signature != Sign.Signature)
                return new Forbidden(o, 403)
                {
                    Detail = "signature mismatch"
                };

            return Valid(o, Sign.Certificate);
        }

        /// <summary>
        /// Like Valid, but it also announces the failure: Expired emits LicenseExpired and
        /// Forbidden emits LicenseCracked. It returns the same error.
        /// </summary>
        public OperationFailed? Apply(IContext o)
        {
            var err = Valid(o);

            if (err == null)
                return null;

            if (err is Expired)
                o.Emit(new LicenseExpired(this));

            if (err is Forbidden f)
                o.Emit(new LicenseCracked(this, f.Detail ?? f.Message));

            return err;
        }
    }

    record Trial :IComponent
    {
        record ExpireCountdown(DateTimeOffset At)
        {
            /// <summary>
            /// Saves the first-ever trial start and returns it on every later call, so reissuing a
            /// trial never moves the start forward.
            /// </summary>
            public static ExpireCountdown Load(IContext o)
            {
                var cfg = o.Cfg<ExpireCountdown>();
                var val = cfg.Find(o);
                
                if(val != null) return val;

                val = new(DateTimeOffset.Now);
                cfg.Save(o, val);
                
                return val;
            }

            /// <summary>
            /// Reads an override window, defaults to 30 days and never allows more than 30 days. An
            /// unparsable value falls back to the default.
            /// </summary>
            public static TimeSpan Left(IContext o)
            {
                var raw = o.Get(Variable.RALLAVIA_TRIALEXPIREMAX);
                var dft = TimeSpan.FromDays(30);
                var win = TimeSpan.TryParse(raw, out var val) ? val : dft;
                
                return win > dft ? dft : win;
            }
        }
        
        record CurrentDatetime(DateTimeOffset Dt)
        {
            /// <summary>
            /// Keeps the latest time seen. A stored value later than dt is returned unchanged, and
            /// otherwise dt replaces it.
            /// </summary>
            public static CurrentDatetime Load(IContext o, DateTimeOffset dt)
            {
                var cfg = o.Cfg<CurrentDatetime>();
                var val = cfg.Find(o);

                if (val != null && val.Dt > dt)
                    return val;

                val = new(dt);
                
                cfg.Save(o, val);
                
                return val;
            }

            /// <summary>
            /// The absolute gap between the stored latest time and dt. It is zero whenever dt is
            /// the newest time seen so far.
            /// </summary>
            public static TimeSpan Elapse(IContext o,DateTimeOffset dt)
            {
                var cur = Load(o,dt).Dt - dt;

                return cur.Duration();
            }
        }
        
        public static License.Sign Issue(IContext o)
        {
            var cfg = ExpireCountdown.Load(o);
            var now = DateTimeOffset.Now;
            // The expiry comes from the stored start, not from now. A trial started at S with a
            // 30-day window ends at S+30 days whenever it is issued.
            var exp = cfg.At + ExpireCountdown.Left(o);

            var tmp = new License
            {
                Generated = now,
                ValidEnd = exp,
                ValidDays = 0,
                ProductID = ProductID(o),
                ProductName = "Pro",
                ProductType = "Client",
                ProductClientNum = 1.ToString(),
                Issuer = License.Field.Issuer.APP.Value
            };

            o.Emit(new LicenseGenerated(tmp.ProductName) { End = tmp.ValidEnd });
            
            return LicenseV3.Sign(o, tmp);
        }

        public void Setup(IExpress app)
        {
            var cfg = app.Get<Config5.IControl>();

            app.Use(cfg.US4D<ExpireCountdown>("LicenseTrial/ExpireCountdown"));
            app.Use(cfg.US4D<CurrentDatetime>("LicenseTrial/CurrentDatetime"));

            // A detected crack is turned into an expiry that carries the reason, so the
            // LicenseExpired handler resets Validation.
            app.On<LicenseCracked>((_,e) =>
            {
                var o = app.Context(e);
                        
                o.Emit<LicenseExpired>(new LicenseExpired(e.Data.Cert)
                {
                    Crack = e.Data.Reason
                });
            });
            
            // Detects a clock set back. Suppose the stored latest time is 5 hours after this
            // activation's event time: 5h > 1h, so LicenseCracked is emitted. Gaps up to one hour
            // are tolerated.
            app.On<LicenseActivated>((_, e) =>
                    {
                        if (!e.Data.Cert.Content.Trial)
                            return;

                        var o = app.Context(e);
                        var l = CurrentDatetime.Elapse(o, e.Time);
                        var t = TimeSpan.FromHours(1);

                        if (l <= t)
                            return;

                        o.Emit<LicenseCracked>(new LicenseCracked(e.Data.Cert,"the system time is backtracked"));
                    });
        }
    }
}
