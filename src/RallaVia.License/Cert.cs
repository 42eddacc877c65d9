/*
 * Binds a license to the local machine. Fetch sends a serial number and an encrypted "MAC,CPUID"
 * string to a backend and returns the payload it gets back. Extract decrypts that payload as XML
 * into a certificate, and Sign hashes the certificate's JSON form. Check and Valid later recompute
 * that hash, decrypt the certificate's ProductID, and compare its MAC and CPU ID with the current
 * device and its end time with now. ProductID builds the same encrypted machine string in hex
 * form, and all encryption and hashing use services taken from the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace RallaVia.License;

internal static class Cert
{
    /// <summary>
    /// Sent as the product in Fetch, and read by Extract as the element under LicenseFile that
    /// holds the product, type and client count.
    /// </summary>
    public static readonly string LicenseProduct = "Custom_RallaVia_v3";

    public static async Task<byte[]> Fetch(this ILicense2.Code code, IContext o)
    {
        var ac = o.Get<ISymmetric<LICENSEFILE>>();
        var backend = o.Get<IBackend4>();
        var dev = o.Get<IDevice>();
        // First() throws when the device reports no network adapter, whereas ProductID uses a
        // fallback address instead.
        var mac = dev.MAC().First();
        // The order matters because Check splits the decrypted ProductID on the comma and reads
        // index 0 as the MAC and index 1 as the CPU ID.
        var machine = string.Join(',', mac, dev.CPUID());
        var reply = await backend.Fetch(o, new IBackend4.ApiLicenseGeneratorQuery()
        {
            serialnumber = code.SN(),
            product = LicenseProduct,
            name = $"ProductID_{mac}.txt",
            credential = ac.Encrypt(machine),
        });

        o.Emit(new LicenseRetrieved2(code, reply.payload));
        return reply.payload;
    }
    public static ILicense2.Cert Extract(this byte[] content, IContext o)
    {
        // The payload bytes go through Base64 because Decrypt takes a Base64 string, and ProductID
        // follows the reverse path when encrypting.
        var CERT = o.Get<ISymmetric<LICENSEFILE>>().Decrypt(Convert.ToBase64String(content));
        var root = XDocument.Parse(CERT).Element("LicenseFile");
        var time = root?.Element("Time")?.Attribute("value")?.Value;
        var pid = root?.Element("ProductID")?.Attribute("value")?.Value;
        var days = root?.Element("ValidDays")?.Attribute("value")?.Value;
        var until = root?.Element("Private")?.Element("ValidToTime")?.Attribute("value")?.Value;
        var snf = root?.Element(LicenseProduct);
        var product = snf?.Element("Product")?.Attribute("value")?.Value;
        var type = snf?.Element("Type")?.Attribute("value")?.Value;
        var client = snf?.Element("ClientNum")?.Attribute("value")?.Value;

        // Generated and the four product fields are required and throw InvalidFormat with code 400
        // when missing, or for the time when it cannot be parsed. ValidDays falls back to 0, and
        // ValidEnd moves a parsed end to one millisecond before the next day, so midnight becomes
        // 23:59:59.999 of that day.
        var cert = new ILicense2.Cert()
        {
            Generated = (time is null ? null : Format.RFC3339(time)) ?? throw new InvalidFormat(o,400)
            {
                Detail = "invalid time format",
                Reason = new { time },
            },
            ProductID = pid ?? throw new InvalidFormat(o, 400)
            {
                Detail = "invalid ProductID format",
                Reason = new { pid },
            },
            ProductName = product ?? throw new InvalidFormat(o, 400)
            {
                Detail = "invalid Product format",
                Reason = new { product },
            },
            ProductType = type ?? throw new InvalidFormat(o, 400)
            {
                Detail = "invalid Type format",
                Reason = new { type },
            },
            ProductClientNum = client ?? throw new InvalidFormat(o, 400)
            {
                Detail = "invalid ClientNum format",
                Reason = new { client },
            },
            ValidDays = (days is null ? null : Format.UInt32(days)) ?? 0,
            ValidEnd = until is null || Format.RFC3339(until) is not DateTimeOffset valend ? null :
                valend.AddDays(1).Subtract(TimeSpan.FromMilliseconds(1)),
        };

        return cert;
    }
    public static ILicense2.Sign Sign(this ILicense2.Cert cert, IContext o)
    {
        var key = o.Get<IKeyedHash<LICENSEFILE>>();
        // The hash covers the whole serialized certificate, so changing any field makes the hash
        // recomputed in Check differ.
        var content = Format.Serialize2(cert, JSON.Format);
        var signature = key.Hash(content);
        return new()
        {
            Signature = signature,
            Certificate = cert,
        };
    }
    public static bool Valid(this ILicense2.Sign sign, IContext o)
    {
        // Cancellation is rethrown to the caller, while any other exception is emitted and
        // reported as false.
        try {
            sign.Check(o);
            return true;
        }
        catch (OperationCanceledException) {
            throw;
        }
        catch (OperationFailed e) {
            o.Emit(e);
            return false;
        }
        catch (Exception e) {
            o.Emit(e);
            return false;
        }
    }
    public static void Check(this ILicense2.Sign sign, IContext o)
    {
        // The signature is compared first, then the device binding and the expiry are checked.
        var subject = sign.Certificate.Sign(o);
        if (subject.Signature != sign.Signature)
            throw new Unauthorized(o, 401)
            {
                Detail = "signature mismatch",
            };
        sign.Certificate.Check(o);
    }
    public static void Check(this ILicense2.Cert cert, IContext o)
    {
        var now = DateTimeOffset.Now;
        // ProductID holds the hex of the encrypted "MAC,CPUID" text produced by ProductID;
        // FromHexString throws on non-hex input, which Valid turns into false.
        var id = Convert.FromHexString(cert.ProductID);
        var key = o.Get<ISymmetric<LICENSEFILE>>();
        var dec = key.Decrypt(Convert.ToBase64String(id));
        var kno = dec.Split(',');
        var dev = o.Get<IDevice>();

        // If the decrypted text has no comma, kno[1] throws, and Valid turns that into false.
        if (dev.CPUID() != kno[1])
            throw new Unauthorized(o, 401)
            {
                Detail = "key(c) mismatch",
            };
        // A match on any current adapter is accepted, not only the first one.
        if (!dev.MAC().Contains(kno[0]))
            throw new Unauthorized(o, 401)
            {
                Detail = "key(m) mismatch",
            };
        // A null ValidEnd makes this comparison false, so a certificate without ValidToTime never
        // expires here.
        if (now > cert.ValidEnd)
        {
            o.Emit(new LicenseExpired2());
            throw new Unauthorized(o, 401)
            {
                Detail = "already expired",
            };
        }
    }
    public static string SN(this ILicense2.Code code)
    {
        // Parts AB, CD, EF and GH give "AB-CD-EF-GH".
        return string.Join('-', code.Part1, code.Part2, code.Part3, code.Part4);
    }
    public static string CPUID(this IDevice dev)
    {
        // A missing or non-string ProcessorId yields an empty string.
        return dev.Query(IDevice.WMIC.CPU).Find("ProcessorId") as string ?? string.Empty;
    }
    public static IEnumerable<string> MAC(this IDevice dev)
    {
        return dev.NIC().Select(nic => Format.TEXT(nic.GetPhysicalAddress(), "-"));
    }
    public static bool Use(this IContext o, IExpress.Mode mode)
    {
        // Returns false when no DeviceSolution is found.
        return o.Cfg<DeviceSolution>().Find(o)?.Use(mode) ?? false;
    }
    public static string ProductID(this IContext o)
    {
        var dev = o.Get<IDevice>();
        var mac = dev.MAC().FirstOrDefault() ?? "00-00-00-00-00-00";
        var cpu = dev.CPUID();
        var seq = string.Join(',', mac, cpu);
        var key = o.Get<ISymmetric<LICENSEFILE>>();
        var enc = key.Encrypt(seq);
        var arr = Convert.FromBase64String(enc);
        return Format.HEX(arr);
    }
}
