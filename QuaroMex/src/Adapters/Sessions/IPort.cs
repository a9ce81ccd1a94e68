using QuaroMex.Entities;
using System.Collections.Generic;

namespace QuaroMex.Adapters.Sessions
{
    public interface IPort
    {
        List<Session> GetAllWithUsers();
        Session GetById(int Id);
        Session GetForCurrentProcess();
    }
}
