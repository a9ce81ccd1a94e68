using QuaroMex.Entities;

namespace QuaroMex.Lib
{
    public static class ActiveUsers
    {
        /// <summary>
        /// The user logged on to the given session (the caller passes the session of this process).
        /// </summary>
        public static ActiveUser GetForCurrentProcess(Session session)
        {
            return new ActiveUser
            {
                SessionId = session.Id,
                Name = session.UserName,
                Domain = session.DomainName
            };
        }
    }
}
