using QuaroMex.Entities;
using static QuaroMex.Lib.State;
using PelneTia.Lib.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelneTia
{
    public class Authentication
    {
        private readonly Func<List<ActiveUser>> getActiveUsers;
        private readonly Func<TECHNICIAN_MODE_AUTH_TYPE> getTechnicianModeAuthType;

        public Authentication(
            Func<List<ActiveUser>> getActiveUsers,
            Func<TECHNICIAN_MODE_AUTH_TYPE> getTechnicianModeAuthType )
        {
            this.getActiveUsers = getActiveUsers;
            this.getTechnicianModeAuthType = getTechnicianModeAuthType;
        }

        /// <summary>
        /// Uses only the first active user. An empty list throws IndexOutOfRangeException, and
        /// getActiveUsers returning null throws as well.
        /// </summary>
        public bool ShouldAuthenticate()
        {
            var list = this.getActiveUsers();
            var activeUsers = list.ToArray();
            var activeUser = activeUsers[ 0 ];

            return Lib.Common.Authentication.ShouldAuthenticate(
                this.getTechnicianModeAuthType(),
                activeUser );
        }
    }
}
