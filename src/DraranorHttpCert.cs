using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using UnityEngine;

// The TLS policy of DraranorHttp's requests, set once before the first one: TLS 1.2 or later, and a server
// certificate is taken only when it is valid for the host and chains to a trusted root. A refused
// certificate is logged with the reason, and the request then fails as a refused connection would.
public static class DraranorHttpCert
{
	static bool initialised;

	public static void Init()
	{
		if (initialised)
			return;
		initialised = true;
		ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
		ServicePointManager.ServerCertificateValidationCallback = Validate;
	}

	static bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
	{
		if (errors == SslPolicyErrors.None)
			return true;
		var host = sender is HttpWebRequest ? ((HttpWebRequest)sender).RequestUri.Host : "?";
		var reason = errors.ToString();
		if (chain != null)
			foreach (var status in chain.ChainStatus)
				reason += "; " + status.StatusInformation.Trim();
		Debug.LogWarning("DraranorHttp: certificate of " + host + " (" + (certificate != null ? certificate.Subject : "none") + ") refused: " + reason);
		return false;
	}
}
