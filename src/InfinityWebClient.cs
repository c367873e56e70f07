/*
 * Gives every request from this WebClient a 3000 ms timeout by setting it in GetWebRequest.
 */
using System;
using System.Net;

// WebClient subclass enforcing a short request timeout.
public sealed class InfinityWebClient : WebClient
{
    protected override WebRequest GetWebRequest(Uri address)
    {
        var request = base.GetWebRequest(address);
        request.Timeout = 3000;
        return request;
    }
}
