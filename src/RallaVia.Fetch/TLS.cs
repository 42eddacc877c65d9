/*
 * Builds a server-certificate callback for HTTP handlers that reports any TLS policy errors to the
 * given context as an HTTPUntrusted event and then lets the request continue.
 */
#nullable enable

using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace RallaVia.Fetch;

record TLS
{
	public static Func<HttpRequestMessage,X509Certificate2,X509Chain,System.Net.Security.SslPolicyErrors,bool> CertificateValidator(IContext o)
	{
		return (req,cer,chain,err)=>
		{
			// The event carries the error flags as text and each chain status; when chain is null,
			// the whole status list is null.
			if (err != System.Net.Security.SslPolicyErrors.None) o.Emit<HTTPUntrusted>(new HTTPUntrusted(err.ToString(),new { Chain = chain?.ChainStatus.Select(s => s.Status.ToString()) }));

			// Returns true in every case, so the handshake continues whether or not an event was
			// emitted.
			return true;
		};
	}
}
