/*
 * Invokes a caller-supplied send function with an endpoint and data, returning its reply, or an
 * empty string if it throws.
 */
using QuaroMex.Entities;
using System;

namespace RalraRio.Lib
{
    public class AutoBlockerGateway
    {
        public static string SendEvent(Func<string, string, string> apiSendEvent, string endpoint, string data)
        {
            try
            {
                return apiSendEvent(endpoint, data);
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
