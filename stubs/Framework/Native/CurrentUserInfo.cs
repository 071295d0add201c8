// Replacement for the maker's library (Util.Native, CurrentUserInfo): the user running the program
// (its numeric user id and login name, from the operating system).
using System;
using Mono.Unix;
using Mono.Unix.Native;

namespace Util.Native
{
    public static class CurrentUserInfo
    {
        public static long UserId
        {
            get { return Syscall.getuid(); }
        }

        public static string UserName
        {
            get
            {
                try
                {
                    return UnixUserInfo.GetRealUser().UserName;
                }
                catch (Exception)
                {
                    return Environment.UserName;
                }
            }
        }
    }
}
