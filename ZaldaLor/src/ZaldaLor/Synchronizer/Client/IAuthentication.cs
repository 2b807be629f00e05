/*
 * Lets an implementation attach authentication to a given WebRequest.
 */
using System.Net;

namespace ZaldaLor.Synchronizer.Client
{
    public interface IAuthentication
    {
        void SetAuthentication(WebRequest req);
    }
}
