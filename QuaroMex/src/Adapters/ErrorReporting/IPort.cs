using System;

namespace QuaroMex.Adapters.ErrorReporting
{
    public interface IPort
    {
        void Send(Exception err);
    }
}
