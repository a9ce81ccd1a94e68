/*
 * Calls each logger in list order with the same payload; an exception from one skips the later
 * ones.
 */
using System;
using System.Collections.Generic;

namespace QuaroMex.Lib
{
    public static class Logging
    {
        public static void CallLoggers(List<Action<object>> funcs, object payload)
        {
            foreach (Action<object> func in funcs)
            {
                func.Invoke(payload);
            }
        }
    }
}
