// Stand-in for the host web client's API (namespace NpoComputer.WebAccess): the gadget service's base,
// the entry to the signed-in user's context, the service reply and the error log. Sign-in is not rebuilt:
// the signed-in user is the one that data.xml names.
using System;
using System.IO;
using System.Xml.Linq;
using NpoComputer.WebAccess.API;

namespace NpoComputer.WebAccess
{
    public class WebAccessService : System.Web.Services.WebService
    {
    }

    public static class WAAPIEntry
    {
        private static WAAPIContext context;

        /// <summary>The context read from data.xml beside this assembly; a context set here replaces it, null reads the file again.</summary>
        public static WAAPIContext Context
        {
            get => context ?? (context = new WAAPIContext(XElement.Load(Path.Combine(
                AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory, "data.xml"))));
            set => context = value;
        }
    }

    public class WAAPIContext
    {
        private readonly int currentUserId;

        public WAAPIContext(XElement data)
        {
            currentUserId = (int)data.Attribute("CurrentUser");
            Users = new UserList(data.Elements("User"));
            References = new ReferenceList(data.Elements("Reference"));
            Jobs = new JobList(data.Elements("Job"), Users);
        }

        public User CurrentUser => Users.GetUserByID(currentUserId);
        public UserList Users { get; }
        public ReferenceList References { get; }
        public JobList Jobs { get; }
    }

    public class WebServiceResponse<T>
    {
        public bool Success { get; set; }
        public T Data { get; set; }
        public string Message { get; set; }

        public static WebServiceResponse<T> OK(T data) => new WebServiceResponse<T> { Success = true, Data = data };
        public static WebServiceResponse<T> Fail(string message) => new WebServiceResponse<T> { Message = message };
    }

    public static class Log
    {
        public static void LogException(Exception ex) => Console.Error.WriteLine(ex);
    }
}
