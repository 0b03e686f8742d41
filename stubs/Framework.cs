/*
 * Stand-in for the host platform: its request user, its constants and the helper that creates a
 * request user. Only the members that the plug-in and the example call.
 */
using System;
using GALREVAN.Framework.Business;

namespace GALREVAN.Framework.Business
{
    public class RequestUser
    {
        public Guid ApplicationId { get; set; }
        public Guid UserId { get; set; }
    }
}

namespace GALREVAN.Framework.Constants
{
    public static class Constants
    {
        public static class UserConstants
        {
            public static readonly Guid InternalSystemUserId = new Guid("00000000-0000-0000-0000-000000000001");
        }
    }
}

namespace GALREVAN.Identity.Common
{
    public static class RequestUserUtils
    {
        public static RequestUser CreateRequestUser(Guid applicationId, Guid userId)
        {
            return new RequestUser { ApplicationId = applicationId, UserId = userId };
        }
    }
}
